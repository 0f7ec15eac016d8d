/*
 * Admin pages for browsing and deleting the plugin's log entries. List fills the filter dropdowns
 * and renders the page, and the grid then posts its filters to LogList. LogList turns the user's
 * dates into UTC and treats filter values of zero or below as "no filter". It queries one page of
 * entries, then looks up order numbers and store names in bulk before mapping the rows. View shows
 * one entry with its Details, while Delete, DeleteSelected and ClearAll remove entries; every
 * action requires the manage-settings permission.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Models;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Extensions;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.BexioAccounting.Controllers;

public class BexioAccountingLogController : BaseAdminController
{
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IOrderService _orderService;
    private readonly IStoreService _storeService;
    private readonly IBexioLogService _logService;

    public BexioAccountingLogController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderService orderService,
        IStoreService storeService,
        IBexioLogService logService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _storeService = storeService;
        _logService = logService;
    }

    /// <summary>
    /// fileName carries the subfolder and no extension, e.g. "BexioAccountingLog/List" resolves to
    /// the .cshtml file under the plugin's Views folder.
    /// </summary>
    private static string GetViewPath(string fileName)
    {
        return "~/Plugins/MelveVo.BexioAccounting/Views/" + fileName + ".cshtml";
    }

    /// <summary>
    /// Each dropdown starts with an "All" item whose value is "0", which LogList reads as no filter
    /// because it maps values of zero or below to null.
    /// </summary>
    private async Task PrepareLogSearchModelAsync(BexioLogSearchModel searchModel)
    {
        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");

        // Applies the admin grid's default page size before the view renders.
        searchModel.SetGridPageSize();
        searchModel.AvailableStores.Add(new SelectListItem(allText, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        // The enum member passed here only fixes which enum type is listed; false leaves it
        // unselected, so every member appears with no preselection.
        var logTypes = await BexioLogType.OrderUpload.ToSelectListAsync(false);
        // The items are copied into new SelectListItem instances that carry only text and value.
        searchModel.AvailableLogTypes = logTypes
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        // Inserting at index 0 puts "All" first, above the enum values.
        searchModel.AvailableLogTypes.Insert(0, new SelectListItem(allText, "0"));

        var logLevels = await BexioLogLevel.Success.ToSelectListAsync(false);
        searchModel.AvailableLogLevels = logLevels
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        searchModel.AvailableLogLevels.Insert(0, new SelectListItem(allText, "0"));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(int? orderId = null)
    {
        // A missing or non-positive orderId opens the list unfiltered, while a positive one such
        // as 15 preselects that order's entries.
        var model = new BexioLogSearchModel
        {
            OrderId = orderId is > 0 ? orderId : null,
        };

        await PrepareLogSearchModelAsync(model);
        return View(GetViewPath("BexioAccountingLog/List"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> LogList(BexioLogSearchModel searchModel)
    {
        // The dates come from the user's date picker, so they are converted from the user's time
        // zone and not treated as UTC.
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        DateTime? createdFromUtc = searchModel.CreatedFrom == null
            ? null
            : _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone);
        // Adding a day moves the upper bound past the chosen end day, so entries from that day are
        // not cut off at its midnight.
        DateTime? createdToUtc = searchModel.CreatedTo == null
            ? null
            : _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1);

        // The grid's Page is 1-based and the service takes a 0-based index, so page 1 is sent as
        // 0.
        var logItems = await _logService.SearchAsync(createdFromUtc,
            createdToUtc,
            searchModel.StoreId <= 0 ? null : searchModel.StoreId,
            searchModel.LogTypeId <= 0 ? null : searchModel.LogTypeId,
            searchModel.LogLevelId <= 0 ? null : searchModel.LogLevelId,
            searchModel.OrderId is > 0 ? searchModel.OrderId : null,
            searchModel.SearchText,
            searchModel.Page - 1,
            searchModel.PageSize);

        // All orders referenced on this page are fetched in one call, keyed by id. Distinct
        // prevents duplicate keys when several entries share an order, and orders that no longer
        // exist are simply absent from the dictionary.
        var orders = (await _orderService.GetOrdersByIdsAsync(logItems
                .Where(item => item.OrderId > 0)
                .Select(item => item.OrderId)
                .Distinct()
                .ToArray()))
            .ToDictionary(order => order.Id);
        // Entries whose store id is 0 or unknown get a null StoreName through GetValueOrDefault.
        var stores = (await _storeService.GetAllStoresAsync())
            .ToDictionary(store => store.Id, store => store.Name);

        // The paging totals for the grid come from logItems, and the lambda only maps the rows of
        // the current page.
        return Json(await new BexioLogListModel().PrepareToGridAsync(searchModel, logItems, () =>
        {
            return logItems.SelectAwait(async logItem => new BexioLogModel
            {
                Id = logItem.Id,
                StoreName = stores.GetValueOrDefault(logItem.StoreId),
                LogTypeId = logItem.LogTypeId,
                LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
                LogLevelId = logItem.LogLevelId,
                LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                OrderId = logItem.OrderId,
                CustomOrderNumber = orders.GetValueOrDefault(logItem.OrderId)?.CustomOrderNumber
                    ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
                Sku = logItem.Sku,
                Message = logItem.Message,
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc),
            });
        }));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> View(int id)
    {
        var logItem = await _logService.GetByIdAsync(id);
        // An unknown id returns the user to the list rather than showing an error page.
        if (logItem is null)
            return RedirectToAction(nameof(List));

        // Ids of zero or below mean no linked order or store, so the lookup is skipped.
        var order = logItem.OrderId <= 0
            ? null
            : await _orderService.GetOrderByIdAsync(logItem.OrderId);
        var store = logItem.StoreId <= 0
            ? null
            : await _storeService.GetStoreByIdAsync(logItem.StoreId);

        // Same mapping as the grid rows, plus Details, which only this single-entry view shows.
        var model = new BexioLogModel
        {
            Id = logItem.Id,
            StoreName = store?.Name,
            LogTypeId = logItem.LogTypeId,
            LogType = await _localizationService.GetLocalizedEnumAsync(logItem.LogType),
            LogLevelId = logItem.LogLevelId,
            LogLevel = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
            OrderId = logItem.OrderId,
            CustomOrderNumber = order?.CustomOrderNumber
                ?? (logItem.OrderId > 0 ? logItem.OrderId.ToString() : null),
            Sku = logItem.Sku,
            Message = logItem.Message,
            Details = logItem.Details,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(logItem.CreatedOnUtc, DateTimeKind.Utc),
        };

        return View(GetViewPath("BexioAccountingLog/Edit"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Delete(int id)
    {
        var logItem = await _logService.GetByIdAsync(id);
        // For an unknown id nothing is deleted and no notification is shown, but the redirect
        // still happens.
        if (logItem is not null)
        {
            await _logService.DeleteAsync(logItem);
            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("Admin.Common.Deleted"));
        }

        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // An empty or missing selection answers 204 without calling the service.
        if (selectedIds is null || !selectedIds.Any())
            return NoContent();

        await _logService.DeleteAsync(selectedIds.ToArray());
        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ClearAll()
    {
        // Called with no filters, unlike LogList, so it is not limited to what the grid currently
        // shows.
        await _logService.ClearAsync();
        return Json(new { Result = true });
    }
}
