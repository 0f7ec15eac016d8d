/*
 * Serves the admin screens and AJAX endpoints that monitor and drive how shop orders and refunds
 * are synced with Bexio. List builds the search form, and SyncList pages the sync records and
 * joins each one to its order, store name and refunds before the model factory shapes the grid
 * rows. Single-order and single-refund actions hand off to IBexioAccountingService. They turn its
 * error text or outcome into an admin notification and return JSON with a Result flag, while the
 * download actions stream a PDF or redirect back with an error. Bulk actions turn selected ids or
 * a date range into queue requests and report the counts as a localized message. Every action
 * guarded by an order permission first turns away users tied to a vendor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Factories;
using MelveVo.Plugin.Misc.BexioAccounting.Models;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Misc.BexioAccounting.Controllers;

/// <summary>
/// Admin surface for the Bexio order-sync monitor: the grid, the per-order
/// actions and the bulk queueing.
/// </summary>
public class BexioAccountingOrderSyncController : BaseAdminController
{
    #region Fields

    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IBexioAccountingService _bexioAccountingService;
    private readonly IBexioOrderSyncService _orderSyncService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IOrderService _orderService;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    /// <summary>
    /// Concrete factory used only by SyncList to turn each sync record, with its joined data, into
    /// a grid row model.
    /// </summary>
    private readonly BexioModelFactory _modelFactory;

    #endregion

    #region Ctor

    public BexioAccountingOrderSyncController(
        IDateTimeHelper dateTimeHelper,
        IBexioAccountingService bexioAccountingService,
        IBexioOrderSyncService orderSyncService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IOrderService orderService,
        IStoreService storeService,
        IWorkContext workContext,
        BexioModelFactory modelFactory)
    {
        _dateTimeHelper = dateTimeHelper;
        _bexioAccountingService = bexioAccountingService;
        _orderSyncService = orderSyncService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _orderService = orderService;
        _storeService = storeService;
        _workContext = workContext;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Utilities

    private static string ViewPath(string view)
    {
        // Views are addressed by full virtual path under the plugin folder, so View() resolves
        // them directly instead of searching by controller name.
        return "~/Plugins/MelveVo.BexioAccounting/Views/BexioAccountingOrderSync/" + view;
    }

    /// <summary>
    /// Parses a comma separated list of ids from a form post.
    /// </summary>
    private static IList<int> ParseIds(string selectedIds)
    {
        // A null input becomes an empty list. Empty pieces are dropped, pieces are trimmed, and
        // non-numbers become 0, which the positive filter removes. For example, "3, 7,,x,3,-2"
        // gives 3,7,0,3,-2, then 3,7,3, then the distinct list [3,7].
        return (selectedIds ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(id => int.TryParse(id, out var result) ? result : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// The dropdowns and the default search range.
    /// </summary>
    private async Task PrepareListModelAsync(BexioOrderSyncSearchModel searchModel)
    {
        searchModel.SetGridPageSize();

        var all = await _localizationService.GetResourceAsync("Bexio.SyncComment.All");

        // Value "0" stands for every store, because SyncList passes StoreId only when it is above
        // 0.
        searchModel.AvailableStores.Add(new SelectListItem { Text = all, Value = "0" });
        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            searchModel.AvailableStores.Add(new SelectListItem { Text = store.Name, Value = store.Id.ToString() });
        }

        // ToSelectListAsync(false) marks no item as selected, so Pending here only selects the
        // enum type, and each item is copied into a plain SelectListItem with text and value.
        searchModel.AvailableStatuses = (await BexioSyncStatus.Pending.ToSelectListAsync(false))
            .Select(item => new SelectListItem { Text = item.Text, Value = item.Value })
            .ToList();
        // The All entry uses "0" for statuses, matching SyncList, which filters on StatusId only
        // when it is above 0.
        searchModel.AvailableStatuses.Insert(0, new SelectListItem { Text = all, Value = "0" });

        searchModel.AvailablePaymentStatuses = (await BexioPaymentStatus.None.ToSelectListAsync(false))
            .Select(item => new SelectListItem { Text = item.Text, Value = item.Value })
            .ToList();
        // Payment status uses -1 for All, not 0, because SyncList filters on any PaymentStatusId
        // of 0 or above; 0 stays free as a real status value and -1 is preselected.
        searchModel.AvailablePaymentStatuses.Insert(0, new SelectListItem { Text = all, Value = "-1" });
        searchModel.PaymentStatusId = -1;

        // Default range for the queue-missing form is the 30 days up to today, by the server
        // clock; QueueMissing takes only the date part of both ends.
        searchModel.MissingFrom = DateTime.Today.AddDays(-30);
        searchModel.MissingTo = DateTime.Today;
    }

    /// <summary>
    /// Vendors get no access to these actions.
    /// </summary>
    private async Task<bool> DeniedAsync()
    {
        // Any current vendor, whatever its id, is enough to deny.
        return await _workContext.GetCurrentVendorAsync() != null;
    }

    private async Task<IActionResult> JsonFailureAsync()
    {
        // Both raises the error notification and returns the text, so callers get Result false
        // plus a Message.
        var message = await _localizationService.GetResourceAsync("Bexio.OrderSync.ExportFailed");
        _notificationService.ErrorNotification(message);
        return Json(new { Result = false, Message = message });
    }

    /// <summary>
    /// Raises the success or error notification and returns whether the
    /// action succeeded.
    /// </summary>
    private async Task<IActionResult> RunActionAsync(string error, string successResource, params object[] args)
    {
        // Shared by RefreshStatus and SendDocument. An empty or null error counts as success, and
        // args fill the success resource's placeholders, with a null argument formatted as empty
        // text.
        if (string.IsNullOrEmpty(error))
        {
            _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync(successResource), args));
        }
        else
        {
            _notificationService.ErrorNotification(error);
        }

        return Json(new { Result = string.IsNullOrEmpty(error) });
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List()
    {
        // Only the search form is prepared here; the grid rows arrive later from the SyncList
        // POST.
        var model = new BexioOrderSyncSearchModel();
        await PrepareListModelAsync(model);

        return View(ViewPath("List.cshtml"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> SyncList(BexioOrderSyncSearchModel searchModel)
    {
        // Each filter that is zero or negative becomes null, meaning no filter. The grid's Page is
        // 1-based and the service's pageIndex is 0-based, so page 1 maps to index 0.
        var records = await _orderSyncService.SearchAsync(
            storeId: searchModel.StoreId > 0 ? searchModel.StoreId : null,
            statusId: searchModel.StatusId > 0 ? searchModel.StatusId : null,
            paymentStatusId: searchModel.PaymentStatusId >= 0 ? searchModel.PaymentStatusId : null,
            orderId: searchModel.OrderId > 0 ? searchModel.OrderId : null,
            invoiceText: searchModel.InvoiceText,
            pageIndex: searchModel.Page - 1,
            pageSize: searchModel.PageSize);

        // Several records can share an order, so ids are made distinct before the batch lookups;
        // this also keeps ToDictionary from meeting a duplicate key.
        var orderIds = records.Select(record => record.OrderId).Distinct().ToArray();

        // Records whose order is not returned get null from GetValueOrDefault and reach the
        // factory without an order.
        var orders = (await _orderService.GetOrdersByIdsAsync(orderIds)).ToDictionary(order => order.Id);
        // A lookup returns an empty sequence for an order with no refunds, so
        // refunds[record.OrderId] needs no existence check.
        var refunds = (await _orderSyncService.GetRefundsByOrderIdsAsync(orderIds)).ToLookup(refund => refund.OrderId);

        var storeNames = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        // PrepareToGridAsync receives the paged records and a delegate that builds the rows,
        // projecting each record asynchronously through the factory with its order, store name and
        // refund list.
        var model = await new BexioOrderSyncListModel().PrepareToGridAsync(searchModel, records, () =>
        {
            return records.SelectAwait(async record => await _modelFactory.PrepareSyncModelAsync(
                record,
                orders.GetValueOrDefault(record.OrderId),
                storeNames.GetValueOrDefault(record.StoreId),
                refunds[record.OrderId].ToList()));
        });

        return Json(model);
    }

    /// <summary>
    /// Uploads one order now. The Uploaded and AlreadyUploaded outcomes both
    /// count as success.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> ExportOrder(int orderId)
    {
        if (await DeniedAsync())
        {
            return await JsonFailureAsync();
        }

        // Only the upload result is used; the first element of the returned pair is discarded.
        var (_, result) = await _bexioAccountingService.ExportOrderManuallyAsync(orderId);

        // An empty error alone is not enough. Any outcome other than Uploaded or AlreadyUploaded
        // fails, and its enum name then fills the failure message in place of the missing error
        // text.
        var succeeded = string.IsNullOrEmpty(result.ErrorMessage)
            && (result.Outcome == BexioUploadResult.UploadOutcome.Uploaded || result.Outcome == BexioUploadResult.UploadOutcome.AlreadyUploaded);

        if (succeeded)
        {
            _notificationService.SuccessNotification(string.Format(
                await _localizationService.GetResourceAsync("Bexio.OrderSync.ExportSucceeded"), result.InvoiceNumber));
            // Warnings are shown only alongside a success, after the success notification.
            if (!string.IsNullOrEmpty(result.Warnings))
            {
                _notificationService.WarningNotification(result.Warnings);
            }
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Bexio.OrderSync.ExportFailed"),
                string.IsNullOrEmpty(result.ErrorMessage) ? result.Outcome.ToString() : result.ErrorMessage));
        }

        return Json(new { Result = succeeded });
    }

    /// <summary>
    /// Pulls Bexio's current status for this order's invoice.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> RefreshStatus(int orderId)
    {
        if (await DeniedAsync())
        {
            return await JsonFailureAsync();
        }

        // The record may come back null, and then the success message is formatted with an empty
        // invoice number.
        var (record, error) = await _bexioAccountingService.RefreshStatusManuallyAsync(orderId);

        return await RunActionAsync(error, "Bexio.OrderSync.RefreshSucceeded", record?.InvoiceNumber);
    }

    /// <summary>
    /// Registers the payment for this order's invoice.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> CreatePayment(int orderId)
    {
        if (await DeniedAsync())
        {
            return await JsonFailureAsync();
        }

        // Handled inline rather than through RunActionAsync because the error text is itself
        // formatted into the PaymentFailed resource instead of being shown raw.
        var (record, error) = await _bexioAccountingService.CreatePaymentManuallyAsync(orderId);

        if (string.IsNullOrEmpty(error))
        {
            _notificationService.SuccessNotification(string.Format(
                await _localizationService.GetResourceAsync("Bexio.OrderSync.PaymentRegistered"), record?.PaymentId));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Bexio.OrderSync.PaymentFailed"), error));
        }

        return Json(new { Result = string.IsNullOrEmpty(error) });
    }

    /// <summary>
    /// Sends the invoice document for this order.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> SendDocument(int orderId)
    {
        if (await DeniedAsync())
        {
            return await JsonFailureAsync();
        }

        // Same pattern as RefreshStatus: an empty error means success, reported with the record's
        // invoice number.
        var (record, error) = await _bexioAccountingService.SendDocumentManuallyAsync(orderId);

        return await RunActionAsync(error, "Bexio.OrderSync.SendSucceeded", record?.InvoiceNumber);
    }

    /// <summary>
    /// The invoice PDF for this order.
    /// </summary>
    [CheckPermission(StandardPermission.Orders.ORDERS_VIEW)]
    public async Task<IActionResult> DownloadInvoice(int orderId)
    {
        if (await DeniedAsync())
        {
            // This is a plain GET reached by navigation, so a denial returns the access-denied
            // page rather than JSON.
            return AccessDeniedView();
        }

        var (document, fileName, error) = await _bexioAccountingService.GetInvoicePdfAsync(orderId);
        // The presence of the document bytes decides success. Otherwise the service's error is
        // shown and the admin lands back on the order's edit page.
        if (document != null)
        {
            return File(document, MimeTypes.ApplicationPdf, fileName);
        }

        _notificationService.ErrorNotification(error);
        return RedirectToAction("Edit", "Order", new { id = orderId });
    }

    /// <summary>
    /// The credit note PDF for a refund, with the same fallback as
    /// DownloadInvoice.
    /// </summary>
    [CheckPermission(StandardPermission.Orders.ORDERS_VIEW)]
    public async Task<IActionResult> DownloadCreditInvoice(int refundId)
    {
        if (await DeniedAsync())
        {
            return AccessDeniedView();
        }

        var (document, fileName, error) = await _bexioAccountingService.GetCreditInvoicePdfAsync(refundId);
        if (document != null)
        {
            return File(document, MimeTypes.ApplicationPdf, fileName);
        }

        _notificationService.ErrorNotification(error);
        // The refund is loaded only to find its order for the redirect. When it is missing,
        // nameof(List) yields "List", which here targets the Order controller's list, not this
        // controller.
        var refund = await _orderSyncService.GetRefundByIdAsync(refundId);

        return refund == null
            ? RedirectToAction(nameof(List), "Order")
            : RedirectToAction("Edit", "Order", new { id = refund.OrderId });
    }

    /// <summary>
    /// Uploads one refund credit note to Bexio.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> SendRefund(int refundId)
    {
        if (await DeniedAsync())
        {
            return await JsonFailureAsync();
        }

        // A successful send can still return the refund with LastError set, and that text is then
        // shown as a warning after the success message.
        var (refund, error) = await _bexioAccountingService.SendRefundManuallyAsync(refundId);

        if (string.IsNullOrEmpty(error))
        {
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Bexio.OrderSync.RefundSendSucceeded"));
            if (!string.IsNullOrEmpty(refund?.LastError))
            {
                _notificationService.WarningNotification(refund.LastError);
            }
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Bexio.OrderSync.RefundSendFailed"), error));
        }

        return Json(new { Result = string.IsNullOrEmpty(error) });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> QueueSelected(string selectedIds)
    {
        if (await DeniedAsync())
        {
            return await JsonFailureAsync();
        }

        // Ids arrive as one comma-separated string. When nothing valid parses, the response has
        // only a Message and no Result flag.
        var ids = ParseIds(selectedIds);
        if (ids.Count == 0)
        {
            return Json(new { Message = await _localizationService.GetResourceAsync("Bexio.OrderSync.NothingSelected") });
        }

        // The queued and skipped counts fill the first and second placeholders of the success
        // resource.
        var (queued, skipped) = await _bexioAccountingService.QueueOrdersAsync(ids, UploadSource.Bulk);

        return Json(new { Message = string.Format(
            await _localizationService.GetResourceAsync("Bexio.OrderSync.QueueSucceeded"), queued, skipped) });
    }

    /// <summary>
    /// Re-queues the selected rows. Works off sync-row ids rather than order
    /// ids since that is what the grid rows are keyed by.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RetrySelected(ICollection<int> selectedIds)
    {
        // These are sync-record ids, bound as a collection rather than parsed from a string as in
        // QueueSelected.
        if (selectedIds == null || !selectedIds.Any())
        {
            return Json(new { Message = await _localizationService.GetResourceAsync("Bexio.SyncComment.RetryNothingSelected") });
        }

        var orderIds = new List<int>();
        // Each distinct row id is loaded one at a time, and ids with no record are dropped. Two
        // rows for the same order add that order id twice, and the list is passed on as it stands.
        foreach (var id in selectedIds.Distinct())
        {
            var record = await _orderSyncService.GetByIdAsync(id);
            if (record != null)
            {
                orderIds.Add(record.OrderId);
            }
        }

        var (queued, skipped) = await _bexioAccountingService.QueueOrdersAsync(orderIds, UploadSource.Bulk);

        return Json(new { Message = string.Format(
            await _localizationService.GetResourceAsync("Bexio.SyncComment.RetrySucceeded"), queued, skipped) });
    }

    /// <summary>
    /// Enqueues orders created between <paramref name="from"/> and
    /// <paramref name="to"/> that have no sync row yet. The dates are taken
    /// in the admin's own time zone, and the range covers the whole last day.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> QueueMissing(int storeId, DateTime? from, DateTime? to)
    {
        // Both dates are required and from must not be after to; equal dates are accepted and
        // cover that one day.
        if (from == null || to == null || from.Value > to.Value)
        {
            return Json(new { Message = await _localizationService.GetResourceAsync("Bexio.OrderSync.InvalidDateRange") });
        }

        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        // The time part is dropped and the range runs from midnight to 23:59:59 in the admin's
        // zone. For from = to = day D, that is D 00:00:00 to D 23:59:59 local, each end converted
        // to UTC.
        var createdFromUtc = _dateTimeHelper.ConvertToUtcTime(from.Value.Date, timeZone);
        var createdToUtc = _dateTimeHelper.ConvertToUtcTime(to.Value.Date.AddDays(1).AddSeconds(-1), timeZone);

        // A storeId of 0 or less means all stores. The service reports how many orders it queued
        // and how many already had a record.
        var (queued, existing) = await _bexioAccountingService.QueueMissingOrdersAsync(
            storeId > 0 ? storeId : null, createdFromUtc, createdToUtc);

        return Json(new { Message = string.Format(
            await _localizationService.GetResourceAsync("Bexio.OrderSync.QueueMissingSucceeded"), queued, existing) });
    }

    #endregion
}
