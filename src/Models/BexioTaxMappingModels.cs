/*
 * Holds the view models for the tax mapping admin screen: one record per mapping with its chosen
 * ids, their display names and the dropdown choices, plus a search record and a paged list of
 * mappings for the grid.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BexioAccounting.Models;

public record BexioTaxMappingModel : BaseNopEntityModel
{
    /// <summary>
    /// Every dropdown list starts empty rather than null, so a view can enumerate them before any
    /// choices are added; MwstTypeId starts at -1 instead of the int default of 0.
    /// </summary>
    public BexioTaxMappingModel()
    {
        AvailableStores = [];
        AvailableCountries = [];
        AvailableCustomerTypes = [];
        AvailableTaxes = [];
        AvailableAccounts = [];
        AvailableMwstTypes = [];
        MwstTypeId = -1;
    }

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.TaxMapping.Fields.Store")]
    public int StoreId { get; set; }
    /// <summary>
    /// Each id property is paired with a name property: the id is the value bound to a dropdown,
    /// while the name carries no display-name attribute and only holds text for showing the row.
    /// </summary>
    public string StoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.TaxMapping.Fields.Country")]
    public int CountryId { get; set; }
    public string CountryName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.TaxMapping.Fields.CustomerType")]
    public int CustomerTypeId { get; set; }
    public string CustomerTypeName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.TaxMapping.Fields.TaxId")]
    public int TaxId { get; set; }
    public string TaxName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.TaxMapping.Fields.AccountId")]
    public int AccountId { get; set; }
    public string AccountName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.TaxMapping.Fields.MwstType")]
    public int MwstTypeId { get; set; }
    public string MwstTypeName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.TaxMapping.Fields.TaxNote")]
    public string TaxNote { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.TaxMapping.Fields.DisplayOrder")]
    public int DisplayOrder { get; set; }

    public bool ListsAvailable { get; set; }
    public IList<SelectListItem> AvailableStores { get; set; }
    public IList<SelectListItem> AvailableCountries { get; set; }
    public IList<SelectListItem> AvailableCustomerTypes { get; set; }
    public IList<SelectListItem> AvailableTaxes { get; set; }
    public IList<SelectListItem> AvailableAccounts { get; set; }
    public IList<SelectListItem> AvailableMwstTypes { get; set; }

    #endregion
}

/// <summary>
/// Adds nothing to the base search record, so only the inherited paging fields reach the list.
/// </summary>
public record BexioTaxMappingSearchModel : BaseSearchModel
{
}

/// <summary>
/// Each item is a full BexioTaxMappingModel, Available lists included.
/// </summary>
public record BexioTaxMappingListModel : BasePagedListModel<BexioTaxMappingModel>
{
}
