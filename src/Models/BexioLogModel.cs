/*
 * Holds one accounting-sync log entry for display. Each labelled property takes its caption from
 * the localized resource key in its NopResourceDisplayName attribute. The entry's own Id comes
 * from BaseNopEntityModel.
 */
using System;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.BexioAccounting.Models;

public record BexioLogModel : BaseNopEntityModel
{
    #region Properties
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// LogTypeId and LogLevelId hold the raw numeric values. LogType and LogLevel hold the text
    /// beside them, and only the text properties carry captions.
    /// </summary>
    public int LogTypeId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.LogType")]
    public string LogType { get; set; }

    public int LogLevelId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.LogLevel")]
    public string LogLevel { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.OrderId")]
    public int OrderId { get; set; }

    /// <summary>
    /// This property has no caption attribute. It is a string kept beside the numeric OrderId.
    /// </summary>
    public string CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.Sku")]
    public string Sku { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.Message")]
    public string Message { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.Details")]
    public string Details { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BexioAccounting.Log.CreatedOn")]
    public DateTime CreatedOn { get; set; }

    #endregion
}
