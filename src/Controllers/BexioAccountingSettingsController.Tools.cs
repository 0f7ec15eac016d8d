/*
 * Admin actions for running the export by hand, restoring the plugin's locale resources, clearing
 * or downloading the integration log file and extending the trial. Each action requires the
 * manage-settings permission. The manual run answers with JSON for the calling page, while the
 * others report through notifications or a file download and otherwise return Done().
 */
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using MelveVo.Plugin.Misc.BexioAccounting.Models;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using CurrencyController = Nop.Web.Areas.Admin.Controllers.CurrencyController;

namespace MelveVo.Plugin.Misc.BexioAccounting.Controllers;

public partial class BexioAccountingSettingsController : BaseAdminController
{
    /// <summary>
    /// Manual run
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ManualRunTask()
    {
        try
        {
            // If the exporter was busy and processed nothing, only the busy text is shown.
            // Otherwise the completed text gets the eight counters in the order Processed,
            // Succeeded, Failed, Skipped, PaymentsCreated, DocumentsSent, RefundsCreated,
            // OrdersMarkedPaid, so the resource string's placeholders must follow that order.
            var runResult = await _bexioAccountingService.ExportOrdersAsync(null, true);
            var message = runResult.IsBusy && runResult.Processed == 0 
                ? await _localizationService.GetResourceAsync("Plugins.Misc.BexioAccounting.Task.Busy")
                : string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.BexioAccounting.Task.Completed"), runResult.Processed, runResult.Succeeded, runResult.Failed, runResult.Skipped, runResult.PaymentsCreated, runResult.DocumentsSent, runResult.RefundsCreated, runResult.OrdersMarkedPaid);
            // A busy run that still processed orders, for example Processed 3, gets both the
            // completed counts and the busy text.
            if (runResult.IsBusy && runResult.Processed != 0)
                message += " " + await _localizationService.GetResourceAsync("Plugins.Misc.BexioAccounting.Task.Busy");
            if (runResult.Errors.Any())
                message += " " + string.Join(" ", runResult.Errors);

            // success is false whenever the run reported any error, even if some orders succeeded,
            // and the run errors are appended to the message separated by spaces.
            return Json(new { success = !runResult.Errors.Any(), message });
        }
        catch (Exception ex)
        {
            // An exception is returned as a failed JSON reply instead of being thrown, so the page
            // still receives a message.
            return Json(new { success = false, message = "Error: " + ex.Message });
        }
    }

    /// <summary>
    /// Install default resources
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RestoreDefaultResources()
    {
        try
        {
            await InstallLocaleResources.InstallAsync();

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Misc.BexioAccounting.Resources.Restored"));
        }
        catch (Exception exception)
        {
            await _notificationService.ErrorNotificationAsync(exception);
        }

        return Done();
    }

    /// <summary>
    /// Clears all the log file contents
    /// </summary>
    /// <returns> nothing</returns>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public IActionResult ClearLogFile()
    {
        _zendatraLogger.ClearLogFile();

        return Done();
    }

    /// <summary>
    /// Requests a download of the log file contents
    /// </summary>
    /// <returns> nothing</returns>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> GetLogFile()
    {
        var fileContent = await _zendatraLogger.ReadAllBytesAsync();
        // When the logger returns no content, no file is sent and the action falls back to Done().
        if (fileContent is not null)
            return File(fileContent, MimeTypes.TextCsv, _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()));

        return Done();
    }

    /// <summary>
    /// Extends the trial period
    /// </summary>
    /// <returns> nothing</returns>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ExtendTrial()
    {
        // On failure, errors are shown only if the plugin recorded some, so a failure without
        // recorded errors shows no notification.
        if (!await _testDataPlugin.RenewTrialPeriodAsync())
        {
            if (_testDataPlugin.HasErrors())
                foreach (var error in _testDataPlugin.GetErrors())
                    _notificationService.ErrorNotification(error);
        }
        else
            _notificationService.SuccessNotification("Thank you for using this plugin.<br/>Your trial period has been extended.");

        return Done();
    }
}
