using Nop.Core;

namespace MelveVo.Plugin.Misc.BexioAccounting.Domain;

/// <summary>
/// Represents the Bexio contact linked to a customer
/// </summary>
public class BexioContactMapping : BaseEntity
{
    public int ContactId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
