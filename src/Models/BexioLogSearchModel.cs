/*
 * Holds the filters posted from the log search form, plus the option lists that fill its store,
 * type and level dropdowns. Paging and sorting fields come from BaseSearchModel. Whatever builds
 * the page is expected to fill the Available lists before the view renders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.BexioAccounting.Models;

public record BexioLogSearchModel : BaseSearchModel
{
    #region Ctor

    /// <summary>
    /// The three option lists start empty rather than null, so items can be added to them without a
    /// null check.
    /// </summary>
    public BexioLogSearchModel()
    {
        AvailableStores = [];
        AvailableLogTypes = [];
        AvailableLogLevels = [];
    }

    #endregion

    #region Properties

    /// <summary>
    /// The "DateNullable" UIHint picks the editor template of that name. A blank date field binds
    /// as null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.Search.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.Search.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }

    /// <summary>
    /// This is a non-nullable int, so a blank dropdown binds as 0. A blank OrderId, by contrast,
    /// stays null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.Search.Store")]
    public int StoreId { get; set; }

    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.Search.LogType")]
    public int LogTypeId { get; set; }

    public IList<SelectListItem> AvailableLogTypes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.Search.LogLevel")]
    public int LogLevelId { get; set; }

    public IList<SelectListItem> AvailableLogLevels { get; set; }

    /// <summary>
    /// The "Int32Nullable" template lets this field stay empty, which gives null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.Search.SearchText")]
    public string SearchText { get; set; }

    #endregion
}
