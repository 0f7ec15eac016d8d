// Stand-in for nopCommerce: Nop.Core.BaseEntity, the base of every entity (int identity key).
namespace Nop.Core;

public abstract partial class BaseEntity
{
    public int Id { get; set; }
}
