using Nop.Core;

namespace MelveVo.Plugin.Misc.BexioAccounting.Domain;

/// <summary>
/// Represents a persisted runtime state value
/// </summary>
public class BexioState : BaseEntity
{
    public string Name { get; set; }
    public int StoreId { get; set; }
    public string Value { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
