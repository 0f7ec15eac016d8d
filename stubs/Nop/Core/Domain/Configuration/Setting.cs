// Stand-in for nopCommerce: Nop.Core.Domain.Configuration.Setting, one setting row (name, value, store).
namespace Nop.Core.Domain.Configuration;

public partial class Setting : BaseEntity
{
    public string Name { get; set; }

    public string Value { get; set; }

    public int StoreId { get; set; }
}
