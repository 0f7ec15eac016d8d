using Nop.Core;

namespace MelveVo.Plugin.Misc.BexioAccounting.Domain;

/// <summary>
/// Represents a tax mapping rule (0 = all stores, all countries, any customer type; MwstTypeId -1 = automatic)
/// </summary>
public class BexioTaxMapping : BaseEntity
{
    public int StoreId { get; set; }
    public int CountryId { get; set; }
    public int CustomerTypeId { get; set; }
    public CustomerType CustomerType { get => (CustomerType)CustomerTypeId; set => CustomerTypeId = (int)value; }
    public int TaxId { get; set; }
    public int AccountId { get; set; }
    public int MwstTypeId { get; set; }
    public string TaxNote { get; set; }
    public int DisplayOrder { get; set; }
}
