/*
 * Exports orders to Bexio store by store, and queues single orders when an order event fires.
 * ExportOrdersAsync checks the license, then calls ExportOrdersPerStoreAsync for each selected
 * store. That method holds a per-store lock and queues qualifying orders through
 * QueueQualifyingOrdersAsync, using the status lists from GetTriggerFilters. It then works through
 * due order uploads, the payment queue, invoice status checks, paid-marking retries, due documents
 * and due refunds, in that order, over one shared connection. A failed record is recorded by
 * FailUploadAsync and counted by CountUploadResult, while any step reporting a stop ends that
 * store's run early. QueueOnEventAsync creates or reopens the sync record of one order and never
 * lets its errors escape.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Represents Bexio accounting service implementation
/// </summary>
public partial class BexioAccountingService : IBexioAccountingService
{
    #region Utilities

    /// <summary>
    /// Turns one failed attempt into stored state, then reports it. The result of
    /// RegisterFailedAttempt decides between Abandoned and RetryPending; the record is saved,
    /// logged and noted on the order. It returns a Failed result that carries the step, the SKU and
    /// the retryable flag, so callers can count it like any other outcome.
    /// </summary>
    protected virtual async Task<BexioUploadResult> FailUploadAsync(BexioOrderSync record, Order order,
        BexioAccountingSettings settings, string error, string details, BexioLogType logType, bool retryable,
        string sku = null)
    {
        // A blank or whitespace message is replaced so the log entry and the order note never show
        // an empty reason.
        if (string.IsNullOrWhiteSpace(error))
        {
            error = "Bexio upload failed.";
        }

        // Clamped to at least 1 and used only in the messages here, so a setting of 0 reads as
        // "attempt 1 of 1" rather than "of 0".
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        // Runs before the status, log and note are written, because those read record.Attempts and
        // record.NextAttemptOnUtc afterwards.
        var abandoned = RegisterFailedAttempt(record, settings, error, retryable);

        record.Status = abandoned ? BexioSyncStatus.Abandoned : BexioSyncStatus.RetryPending;
        await _bexioOrderSyncService.UpdateAsync(record);

        await _bexioLogService.LogAsync(settings, record.StoreId, logType, BexioLogLevel.Error,
            $"{GetOrderNumber(order, record)}: upload failed (attempt {record.Attempts} of {maxAttempts}): {error}",
            details, record.OrderId, sku);

        // The next-attempt time is left out for abandoned records, since no further attempt
        // follows; ":u" prints it in universal sortable form.
        await AddOrderNoteAsync(record.OrderId,
            $"Bexio accounting: upload failed (attempt {record.Attempts} of {maxAttempts}): {error}" +
            (abandoned ? "" : $" Next attempt: {record.NextAttemptOnUtc:u}."));

        return new BexioUploadResult
        {
            Outcome = BexioUploadResult.UploadOutcome.Failed,
            ErrorMessage = error,
            ErrorDetails = details,
            FailedStep = logType,
            Retryable = retryable,
            Sku = sku
        };
    }

    /// <summary>
    /// Builds the status-id lists for the order search. By default every order status except
    /// Cancelled and every payment status except Refunded and Voided pass, and shipping is not
    /// filtered. Each trigger replaces one list: OrderPaid allows Paid or PartiallyRefunded,
    /// OrderShipped allows Shipped or Delivered, and OrderCompleted allows only Complete. Any other
    /// trigger keeps the defaults. The unchanged lists still apply, so a paid but cancelled order
    /// is still excluded.
    /// </summary>
    protected static (List<int> OrderStatusIds, List<int> PaymentStatusIds, List<int> ShippingStatusIds)
        GetTriggerFilters(BexioAccountingSettings settings)
    {
        var orderStatusIds = Enum.GetValues<OrderStatus>().Where(status => status != OrderStatus.Cancelled)
            .Select(status => (int)status).ToList();
        var paymentStatusIds = Enum.GetValues<PaymentStatus>()
            .Where(status => status != PaymentStatus.Refunded && status != PaymentStatus.Voided)
            .Select(status => (int)status).ToList();
        // Null means the search does not filter on shipping status at all.
        List<int> shippingStatusIds = null;

        switch (settings.ExportTrigger)
        {
            case ExportTrigger.OrderPaid:
                paymentStatusIds = new List<int> { (int)PaymentStatus.Paid, (int)PaymentStatus.PartiallyRefunded };
                break;

            case ExportTrigger.OrderShipped:
                shippingStatusIds = new List<int> { (int)ShippingStatus.Shipped, (int)ShippingStatus.Delivered };
                break;

            case ExportTrigger.OrderCompleted:
                orderStatusIds = new List<int> { (int)OrderStatus.Complete };
                break;
            default:
                break;
        }

        return (orderStatusIds, paymentStatusIds, shippingStatusIds);
    }

    /// <summary>
    /// Creates sync records for qualifying orders which do not have one yet.
    /// </summary>
    protected virtual async Task<(int Queued, int Existing)> QueueQualifyingOrdersAsync(Store store,
        BexioAccountingSettings settings, DateTime createdFromUtc, DateTime? createdToUtc, UploadSource source)
    {
        var (orderStatusIds, paymentStatusIds, shippingStatusIds) = GetTriggerFilters(settings);

        var queued = 0;
        var existing = 0;
        var pageIndex = 0;
        // Pages through matching orders ScanPageSize at a time until HasNextPage is false. Each
        // page's sync records are fetched in one call.
        while (true)
        {
            var orders = await _orderService.SearchOrdersAsync(store.Id,
                                                                    createdFromUtc: createdFromUtc,
                                                                    createdToUtc: createdToUtc,
                                                                    osIds: orderStatusIds,
                                                                    psIds: paymentStatusIds,
                                                                    ssIds: shippingStatusIds,
                                                                    pageIndex: pageIndex,
                                                                    pageSize: BexioAccountingDefaults.ScanPageSize,
                                                                    getOnlyTotalCount: false);

            // Keyed by OrderId, which assumes at most one record per order; a duplicate OrderId
            // makes ToDictionary throw and ends the scan.
            var records = (await _bexioOrderSyncService.GetByOrderIdsAsync(orders.Select(order => order.Id).ToArray()))
                .ToDictionary(record => record.OrderId);

            foreach (var order in orders)
            {
                if (!records.TryGetValue(order.Id, out var record))
                {
                    // The blocker is always checked as for a scheduled upload, while the new
                    // record is stamped with the caller's source.
                    if (GetExportBlocker(order, settings, UploadSource.Scheduled) is null)
                    {
                        await _bexioOrderSyncService.GetOrCreateAsync(order, BexioSyncStatus.Pending, source);
                        queued++;
                    }

                    continue;
                }

                // A Skipped record whose blocker has since cleared is reopened as Pending with no
                // waiting time. Unlike QueueOnEventAsync, it keeps its attempt count.
                if (record.Status == BexioSyncStatus.Skipped &&
                    GetExportBlocker(order, settings, UploadSource.Scheduled) is null)
                {
                    record.Status = BexioSyncStatus.Pending;
                    record.NextAttemptOnUtc = null;
                    record.LastSource = source;
                    await _bexioOrderSyncService.UpdateAsync(record);
                    queued++;
                }
                else
                {
                    // Counts every other existing record, including Skipped ones that are still
                    // blocked.
                    existing++;
                }
            }

            if (!orders.HasNextPage)
            {
                break;
            }

            pageIndex++;
        }

        return (queued, existing);
    }

    /// <summary>
    /// Uploaded and AlreadyUploaded count as successes and Skipped counts as skipped. Any other
    /// outcome counts as failed unless it stops the run, in which case the caller reports it as a
    /// run error instead.
    /// </summary>
    protected static void CountUploadResult(BexioRunResult runResult, BexioUploadResult result)
    {
        switch (result.Outcome)
        {
            case BexioUploadResult.UploadOutcome.Uploaded:
            case BexioUploadResult.UploadOutcome.AlreadyUploaded:
                runResult.Succeeded++;
                break;

            case BexioUploadResult.UploadOutcome.Skipped:
                runResult.Skipped++;
                break;

            default:
            {
                if (!result.StopRun)
                {
                    runResult.Failed++;
                }

                break;
            }
        }
    }

    /// <summary>
    /// Exports one store's queued orders. Per-record failures are written to the record and the log;
    /// a failure which stops the run ends the store's run.
    /// </summary>
    protected internal virtual async Task ExportOrdersPerStoreAsync(Store store, BexioRunResult runResult, bool waitForRun)
    {
        var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(store.Id);
        // Stores where the plugin is not enabled or configured are passed over without adding an
        // error.
        if (!await IsEnabledAndConfiguredAsync(settings, store.Id))
        {
            return;
        }

        var storeLock = GetStoreLock(store.Id);
        // Scheduled runs do not wait: if another run holds the store lock, the result is flagged
        // busy and the store is skipped. Manual runs wait up to ManualRunWait. The try block
        // starts only after the lock is acquired, so Release runs only while the lock is held.
        if (!await storeLock.WaitAsync(waitForRun ? BexioAccountingDefaults.ManualRunWait : TimeSpan.Zero))
        {
            runResult.IsBusy = true;
            return;
        }

        try
        {
            // The scan window starts at the later of UploadRecoveryDays ago and ExportFromDateUtc.
            // For example, with 30 recovery days and an export-from date 10 days ago, only orders
            // from the last 10 days are scanned.
            var createdFromUtc = DateTime.UtcNow.AddDays(-BexioAccountingDefaults.UploadRecoveryDays);
            createdFromUtc = settings.ExportFromDateUtc > createdFromUtc
                                 ? settings.ExportFromDateUtc
                                 : createdFromUtc;

            // Under the Manual trigger nothing is queued automatically, so only records already
            // created are processed.
            if (settings.ExportTrigger != ExportTrigger.Manual)
            {
                await QueueQualifyingOrdersAsync(store, settings, createdFromUtc, null, UploadSource.Scheduled);
            }

            await FindMissedRefundsAsync(store, settings, createdFromUtc);

            // One connection serves every API call of this store's run.
            var connection = await CreateConnectionAsync(settings, store.Id);

            // At most QueueBatchSize due records are handled per run; the rest wait for a later
            // run.
            foreach (var record in await _bexioOrderSyncService.GetDueAsync(store.Id, DateTime.UtcNow, BexioAccountingDefaults.QueueBatchSize))
            {
                runResult.Processed++;

                // A Manual or Bulk origin is kept so that retries of such uploads are attributed
                // to it; every other source is treated as Scheduled.
                var uploadSource = record.LastSource is UploadSource.Manual or UploadSource.Bulk
                    ? record.LastSource
                    : UploadSource.Scheduled;

                BexioUploadResult result;
                try
                {
                    result = await ExportRecordAsync(record, null, settings, uploadSource, store, connection);
                }
                catch (Exception exception)
                {
                    // An unexpected exception becomes a retryable failed attempt, so the record
                    // goes back to the retry cycle instead of aborting the store.
                    result = await FailUploadAsync(record, null, settings, exception.Message, exception.ToString(),
                        BexioLogType.OrderUpload, true);
                }

                CountUploadResult(runResult, result);
                if (result.StopRun)
                {
                    // A stopping failure skips all remaining uploads, payments, status checks,
                    // documents and refunds of this store until the next run; the finally block
                    // still releases the lock.
                    runResult.Errors.Add($"{store.Name}: {result.ErrorMessage}");
                    return;
                }
            }

            // A non-empty error string from a step means the step asked to stop the store's run.
            var paymentRunError = await ProcessPaymentQueueAsync(store.Id, settings, connection, runResult);
            if (!string.IsNullOrEmpty(paymentRunError))
            {
                runResult.Errors.Add($"{store.Name}: {paymentRunError}");
                return;
            }

            var documentStatusError = await CheckDocumentStatusAsync(store.Id, settings, connection, runResult);
            if (!string.IsNullOrEmpty(documentStatusError))
            {
                runResult.Errors.Add($"{store.Name}: {documentStatusError}");
                return;
            }
                
            // Backfill payments on invoices which were uploaded in an earlier run and failed to be marked as paid afterwards.
            runResult.OrdersMarkedPaid += await RetryMarkOrdersPaidAsync(store.Id, settings, connection);

            // Documents are sent after the status check, which can mark newly issued invoices as
            // needing a document. An exception goes through FailDocumentAsync as retryable and
            // does not stop the loop.
            foreach (var record in await _bexioOrderSyncService.GetDueDocumentsAsync(store.Id, DateTime.UtcNow, BexioAccountingDefaults.QueueBatchSize))
            {
                try
                {
                    var (sent, stopRun, error) = await SendDocumentAsync(record, null, settings, connection, false);
                    if (sent)
                    {
                        runResult.DocumentsSent++;
                    }

                    if (stopRun)
                    {
                        runResult.Errors.Add($"{store.Name}: {error}");
                        return;
                    }
                }
                catch (Exception exception)
                {
                    await FailDocumentAsync(record, null, settings, exception.Message, exception.ToString(), true);
                }
            }

            foreach (var refund in await _bexioOrderSyncService.GetDueRefundsAsync(store.Id, DateTime.UtcNow, BexioAccountingDefaults.QueueBatchSize))
            {
                try
                {
                    var (created, stopRun) = await SendRefundAsync(refund, settings, connection, UploadSource.Scheduled);
                    // The nullable result has three cases: true counts as created, false as
                    // failed, and null is counted as neither.
                    if (created == true)
                    {
                        runResult.RefundsCreated++;
                    }
                    else if (created == false)
                    {
                        runResult.RefundsFailed++;
                    }

                    if (stopRun)
                    {
                        runResult.Errors.Add($"{store.Name}: {refund.LastError}");
                        return;
                    }
                }
                catch (Exception exception)
                {
                    // An exception counts as a failed refund and is recorded as retryable on the
                    // refund.
                    runResult.RefundsFailed++;
                    await FailRefundAsync(refund, null, settings, exception.Message, exception.ToString(), true);
                }
            }
        }
        finally
        {
            storeLock.Release();
        }
    }

    /// <summary>
    /// Queues qualifying orders right away instead of waiting for the scheduled run.
    /// Errors must not break the order workflow.
    /// </summary>
    protected virtual async Task QueueOnEventAsync(Order order, ExportTrigger trigger, string eventName)
    {
        if (order is null)
        {
            return;
        }

        try
        {
            var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(order.StoreId);
            // The event acts only when it matches the configured trigger, the order is not older
            // than ExportFromDateUtc, and the plugin is enabled and configured for the order's
            // store.
            if (settings.ExportTrigger != trigger || order.CreatedOnUtc < settings.ExportFromDateUtc ||
                !await IsEnabledAndConfiguredAsync(settings, order.StoreId))
            {
                return;
            }

            var record = await _bexioOrderSyncService.GetByOrderIdAsync(order.Id);
            if (record is null)
            {
                if (GetExportBlocker(order, settings, UploadSource.Event) is null)
                {
                    // The record is only created as Pending here; no upload happens inside the
                    // event.
                    await _bexioOrderSyncService.GetOrCreateAsync(order, BexioSyncStatus.Pending, UploadSource.Event);
                }

                return;
            }

            // A reopened Skipped record starts again from zero attempts, unlike the reopening done
            // during the scan.
            if (record.Status == BexioSyncStatus.Skipped &&
                GetExportBlocker(order, settings, UploadSource.Event) is null)
            {
                record.Status = BexioSyncStatus.Pending;
                record.Attempts = 0;
                record.NextAttemptOnUtc = null;
                record.LastSource = UploadSource.Event;
                await _bexioOrderSyncService.UpdateAsync(record);
            }
        }
        catch (Exception exception)
        {
            // Every exception is logged and swallowed, so a failure here never breaks the order
            // event that triggered it.
            await LogMessageAsync(
                $"After the {eventName} event, could not queue order #{order.Id} for Bexio export: {exception.Message}");
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Exports every eligible order of all stores or of the given store
    /// </summary>
    public virtual async Task<BexioRunResult> ExportOrdersAsync(int? storeId = null,
        bool waitForRun = false)
    {
        var runResult = new BexioRunResult();

        // A license error stops the run for every store and is returned as the only error.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            await _logger.WarningAsync(licenseError);
            runResult.Errors.Add(licenseError);
            return runResult;
        }

        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            if (storeId is not null && store.Id != storeId.Value)
            {
                continue;
            }

            try
            {
                // Each store runs in its own try block, so a failing store is reported and the
                // remaining stores still run.
                await ExportOrdersPerStoreAsync(store, runResult, waitForRun);
            }
            catch (Exception exception)
            {
                runResult.Errors.Add($"{store.Name}: {exception.Message}");
                await _logger.ErrorAsync($"Bexio accounting: Store #{store.Id} {store.Name} failed.",
                    exception);
                // Settings are loaded again here because the per-store method's copy is not
                // available to this catch block.
                var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(store.Id);
                await _bexioLogService.LogAsync(settings, store.Id, BexioLogType.Connection, BexioLogLevel.Error,
                    $"Store {store.Name}: {exception.Message}", exception.ToString());
            }
        }

        return runResult;
    }

    #endregion
}
