/*
 * Holds the filters an admin enters to search synced orders, plus the option lists for its
 * dropdowns. Each selected id pairs with an Available list that the view renders. The constructor
 * creates those lists empty, so a view can bind to them before any options are added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BexioAccounting.Models;

public record BexioOrderSyncSearchModel : BaseSearchModel
{
    public BexioOrderSyncSearchModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableStatuses = new List<SelectListItem>();
        AvailablePaymentStatuses = new List<SelectListItem>();
    }

    /// <summary>
    /// Labels are resolved from locale resource keys, not literal text.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Search.Store")]
    public int StoreId { get; set; }
    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Search.Status")]
    public int StatusId { get; set; }
    public IList<SelectListItem> AvailableStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Search.PaymentStatus")]
    public int PaymentStatusId { get; set; }
    public IList<SelectListItem> AvailablePaymentStatuses { get; set; }

    /// <summary>
    /// Nullable with a nullable editor hint, so this field can be left blank and the order id stays
    /// unset.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Search.InvoiceText")]
    public string InvoiceText { get; set; }

    /// <summary>
    /// MissingFrom and MissingTo form an optional date range, and either bound may be null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Missing.From")]
    [UIHint("DateNullable")]
    public DateTime? MissingFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Sync.Missing.To")]
    [UIHint("DateNullable")]
    public DateTime? MissingTo { get; set; }
}
