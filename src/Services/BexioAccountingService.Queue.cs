/*
 * Moves orders and their refunds back into the Pending state for a later upload run, and records
 * failed payment and refund attempts. QueueOrdersAsync and QueueMissingOrdersAsync change
 * per-order sync records. The order event handlers pass a trigger to QueueOnEventAsync. The
 * payment helpers pick a bank account or payment service from a per-payment-method setting,
 * falling back to the store default. The failure helpers share one retry rule: attempts are
 * checked against MaxUploadAttempts (at least 1), and the next attempt is delayed by an entry of
 * RetryDelays chosen by the attempt count. The error is cut to 4000 characters and logged, and
 * usually also written as an order note.
 */
using System.Collections.Concurrent;
using System.Globalization;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public partial class BexioAccountingService : IBexioAccountingService
{
    public virtual async Task<(int Queued, int NotFound)> QueueOrdersAsync(IList<int> orderIds, UploadSource source)
    {
        // A null list counts as empty, and non-positive and duplicate ids are dropped. For
        // example, {5, 5, 0, 7} becomes {5, 7}, and the NotFound count later is based on that
        // shorter length.
        var ids = (orderIds ?? new List<int>()).Where(id => id > 0).Distinct().ToArray();
        if (!ids.Any())
        {
            return (0, 0);
        }

        var queued = 0;
        // Settings are cached per store, so a batch that spans several stores loads each store's
        // settings only once.
        var settingsByStore = new Dictionary<int, BexioAccountingSettings>();
        var orders = await _orderService.GetOrdersByIdsAsync(ids);
        foreach (var order in orders)
        {
            if (!settingsByStore.TryGetValue(order.StoreId, out var settings))
            {
                settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(order.StoreId);
                settingsByStore[order.StoreId] = settings;
            }

            // Orders whose store is disabled or not configured are not queued, so they end up in
            // the NotFound count.
            if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
            {
                continue;
            }

            var sync = await _bexioOrderSyncService.GetByOrderIdAsync(order.Id);
            // The invoice already exists, so nothing is uploaded again. Only failed follow-up work
            // is reset: the document, the payment and the refunds.
            if (sync?.Status == BexioSyncStatus.Uploaded && sync.InvoiceId > 0)
            {
                var requeued = false;

                // Zeroing the attempts and clearing the next attempt time makes the document due
                // again straight away.
                if (sync.DocumentStatus is BexioDocumentStatus.Failed or BexioDocumentStatus.Abandoned)
                {
                    sync.DocumentStatus = BexioDocumentStatus.Pending;
                    sync.Attempts = 0;
                    sync.NextAttemptOnUtc = null;
                    requeued = true;
                }

                // A payment with no Bexio id that has already been tried gets its counter cleared,
                // so it again falls under the attempts limit that GetDuePaymentsAsync is given.
                if (sync.PaymentId == 0 && sync.PaymentAttempts > 0)
                {
                    sync.PaymentAttempts = 0;
                    sync.PaymentNextAttemptOnUtc = null;
                    requeued = true;
                }

                // The record is written only when something changed, and LastSource notes which
                // source asked for the requeue.
                if (requeued)
                {
                    sync.LastSource = source;
                    await _bexioOrderSyncService.UpdateAsync(sync);
                }

                // Refunds are checked even when the invoice itself needed no reset. Skipped
                // refunds are included, so a manual requeue retries them too.
                foreach (var refund in await _bexioOrderSyncService.GetRefundsByOrderIdAsync(order.Id))
                {
                    if (refund.Status is BexioRefundStatus.Failed or BexioRefundStatus.Abandoned or BexioRefundStatus.Skipped)
                    {
                        refund.Status = BexioRefundStatus.Pending;
                        refund.Attempts = 0;
                        refund.NextAttemptOnUtc = null;
                        await _bexioOrderSyncService.UpdateRefundAsync(refund);
                        requeued = true;
                    }
                }

                // An uploaded order counts as queued only when something was reset; otherwise it
                // falls into the NotFound count.
                if (requeued)
                {
                    queued++;
                }
                continue;
            }

            if (sync?.Status == BexioSyncStatus.Voided && sync.InvoiceId > 0)
            {
                continue;
            }

            // A non-null blocker means the order is not eligible for this source, so it is left
            // alone and counted as NotFound.
            if (GetExportBlocker(order, settings, source) != null)
            {
                continue;
            }

            sync ??= await _bexioOrderSyncService.GetOrCreateAsync(order, BexioSyncStatus.Pending, source);
            // Only Abandoned and Skipped records get a fresh attempt budget. A Failed record keeps
            // its count, so it still moves toward MaxUploadAttempts.
            if (sync.Status is BexioSyncStatus.Abandoned or BexioSyncStatus.Skipped)
            {
                sync.Attempts = 0;
            }
            sync.Status = BexioSyncStatus.Pending;
            sync.NextAttemptOnUtc = null;
            sync.LastSource = source;
            await _bexioOrderSyncService.UpdateAsync(sync);
            queued++;
        }

        // NotFound covers missing orders as well as orders that were skipped. For example, 10 ids
        // with 7 orders found and 5 queued returns (5, 5).
        return (queued, ids.Length - queued);
    }

    public virtual async Task<(int Queued, int Completed)> QueueMissingOrdersAsync(int? storeId, DateTime createdFromUtc, DateTime createdToUtc)
    {
        var queued = 0;
        var existing = 0;
        var stores = await _storeService.GetAllStoresAsync();
        foreach (var store in stores)
        {
            // A null or non-positive storeId means every store is scanned.
            if (storeId.HasValue && storeId.Value > 0 && store.Id != storeId.Value)
            {
                continue;
            }

            var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(store.Id);
            if (!await IsEnabledAndConfiguredAsync(settings, store.Id))
            {
                continue;
            }

            // Each enabled store is scanned for the date range with the Bulk source, and the
            // per-store counts are added up. The Existing counts become the Completed value.
            var result = await QueueQualifyingOrdersAsync(store, settings, createdFromUtc, createdToUtc, UploadSource.Bulk);
            queued += result.Queued;
            existing += result.Existing;
        }

        return (queued, existing);
    }

    public virtual Task HandleOrderPlacedAsync(Order order)
    {
        // Each event handler passes its own trigger and a label to the shared QueueOnEventAsync.
        return QueueOnEventAsync(order, ExportTrigger.OrderPlaced, "OrderPlaced");
    }

    public virtual Task HandleOrderPaidAsync(Order order)
    {
        return QueueOnEventAsync(order, ExportTrigger.OrderPaid, "OrderPaid");
    }

    public virtual Task HandleOrderShippedAsync(Order order)
    {
        return QueueOnEventAsync(order, ExportTrigger.OrderShipped, "OrderShipped");
    }

    public virtual Task HandleOrderCompletedAsync(Order order)
    {
        return QueueOnEventAsync(order, ExportTrigger.OrderCompleted, "OrderCompleted");
    }

    /// <summary>
    ///     Parses a payment account mapping with a bank account or payment service prefix into its
    ///     explicit kind. A value without a known prefix yields neither.
    /// </summary>
    public static (int? bankAccountId, int? paymentServiceId) ParsePaymentAccount(string value)
    {
        // A null value is treated as empty. Prefixes are compared without regard to case, and the
        // rest must be a positive integer parsed with the invariant culture. The bank account
        // prefix is tried first, so a value such as that prefix plus "12" gives (12, null), while
        // a zero or non-numeric rest falls through.
        var trimmed = value?.Trim() ?? string.Empty;

        const string bankAccountPrefix = BexioAccountingDefaults.BankAccountPrefix;
        if (trimmed.StartsWith(bankAccountPrefix, StringComparison.InvariantCultureIgnoreCase) &&
            int.TryParse(trimmed.Substring(bankAccountPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bankAccountId) &&
            bankAccountId > 0)
        {
            return (bankAccountId, null);
        }

        const string paymentServicePrefix = BexioAccountingDefaults.PaymentServicePrefix;
        if (trimmed.StartsWith(paymentServicePrefix, StringComparison.InvariantCultureIgnoreCase) &&
            int.TryParse(trimmed.Substring(paymentServicePrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var paymentServiceId) &&
            paymentServiceId > 0)
        {
            return (null, paymentServiceId);
        }

        // A value with no known prefix, or with an invalid number, returns neither id.
        return (null, null);
    }

    protected virtual async Task<(int? bankAccountId, int? paymentServiceId)> GetPaymentAccountAsync(Order order, BexioAccountingSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(order.PaymentMethodSystemName))
        {
            // The setting key is the prefix plus the trimmed payment method name, read for the
            // order's store with fallback to the shared value.
            var key = BexioAccountingDefaults.PaymentAccountSettingPrefix + order.PaymentMethodSystemName.Trim();
            var account = ParsePaymentAccount(await _settingService.GetSettingByKeyAsync<string>(key, string.Empty, order.StoreId, true));
            if (account.bankAccountId.HasValue || account.paymentServiceId.HasValue)
            {
                return account;
            }
        }

        // When no per-method mapping applies, the store's default bank account is used; a default
        // of zero or less leaves both ids null.
        return settings.DefaultPaymentBankAccountId > 0
            ? (settings.DefaultPaymentBankAccountId, null)
            : (null, null);
    }

    protected virtual async Task<bool> FailPaymentAsync(BexioOrderSync record, Order order, BexioAccountingSettings settings, string error,
        string details)
    {
        // Callers raise PaymentAttempts before calling, as the catch block in
        // ProcessPaymentQueueAsync shows, so reaching the maximum here abandons the payment.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var abandoned = record.PaymentAttempts >= maxAttempts;
        var delays = BexioAccountingDefaults.RetryDelays;
        // The delay index clamps attempts to the range 1 to the table length. With 5 delays,
        // attempts 2 uses delays[1], attempts 9 uses the last entry, and attempts 0 uses
        // delays[0].
        record.PaymentNextAttemptOnUtc = abandoned
            ? null
            : DateTime.UtcNow.Add(delays[Math.Min(Math.Max(1, record.PaymentAttempts), delays.Length) - 1]);
        // The payment prefix is added before truncation, so the stored text never exceeds 4000
        // characters.
        record.LastError = CommonHelper.EnsureMaximumLength($"{BexioAccountingDefaults.PaymentFailurePrefix}{error}", 4000);
        await _bexioOrderSyncService.UpdateAsync(record);

        await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.Payment, BexioLogLevel.Error,
            BexioAccountingDefaults.PaymentLogMessagePrefix + $"{GetOrderNumber(order, record)} / order invoice {record.InvoiceNumber}" +
            $": attempt {record.PaymentAttempts}/{maxAttempts} failed. {error}",
            details, record.OrderId);

        // The note shows the retry time in the universal "u" format, or just ends with a period
        // when the payment is abandoned.
        await AddOrderNoteAsync(record.OrderId,
            $"Bexio order-invoice payment attempt {record.PaymentAttempts}/{maxAttempts} failed. {error}" +
            (abandoned ? "." : $". Will retry at {record.PaymentNextAttemptOnUtc:u}."));
        return abandoned;
    }

    protected virtual async Task<string> ProcessPaymentQueueAsync(int storeId, BexioAccountingSettings settings, BexioConnection connection,
        BexioRunResult runResult)
    {
        // When payments are disabled there is no work, and null tells the caller the run may
        // continue.
        if (!settings.CreatePayments)
        {
            return null;
        }

        // The due list is limited by the attempts limit and the batch size, so one run handles at
        // most QueueBatchSize payments.
        var due = await _bexioOrderSyncService.GetDuePaymentsAsync(storeId, DateTime.UtcNow,
            Math.Max(1, settings.MaxUploadAttempts), BexioAccountingDefaults.QueueBatchSize);
        foreach (var record in due)
        {
            try
            {
                var result = await CreatePaymentAsync(record, null, settings, connection, false);
                if (result.Success == true)
                {
                    runResult.PaymentsCreated++;
                }

                // A timeout stops the loop and returns its error; the remaining due records wait
                // for a later run. Null means the loop finished.
                if (result.TimedOut)
                {
                    return result.Error;
                }
            }
            catch (Exception ex)
            {
                // Thrown errors also use up an attempt. The count is raised here because
                // FailPaymentAsync does not raise it.
                record.PaymentAttempts++;
                await FailPaymentAsync(record, null, settings, ex.Message, ex.ToString());
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike FailPaymentAsync, this raises Attempts itself. It returns true when the refund is
    /// abandoned, which happens at once for non-retryable errors.
    /// </summary>
    protected static bool RegisterFailedAttempt(BexioRefundSync refund, BexioAccountingSettings settings, string error, bool retryable)
    {
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        refund.Attempts++;
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        if (!retryable || refund.Attempts >= maxAttempts)
        {
            refund.NextAttemptOnUtc = null;
            return true;
        }

        var delays = BexioAccountingDefaults.RetryDelays;
        // Attempts is at least 1 after the increment, so the index is valid. For example, attempts
        // 1 uses delays[0], and counts past the table reuse the last delay.
        refund.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(refund.Attempts, delays.Length) - 1]);
        return false;
    }

    protected static string DescribeRefund(BexioRefundSync refund, Order order)
    {
        // With no order, the refund's order id is shown as "#id".
        var orderNumber = order?.CustomOrderNumber ?? $"#{refund.OrderId}";
        return refund.RefundType == BexioRefundType.Void
            ? $"Bexio cancellation for order {orderNumber}"
            : $"Bexio credit note ({refund.Amount:F2}) for order {orderNumber}";
    }

    protected virtual async Task<decimal> GetInvoiceCurrencyRateAsync(BexioOrderSync record, Order order)
    {
        // A missing primary currency falls back to the default code. A blank record currency, or
        // one equal to the primary code in any case, gives a rate of 1.
        var primaryCode = (await _invoiceBuilder.GetPrimaryCurrencyAsync())?.CurrencyCode?.Trim()
                          ?? BexioAccountingDefaults.DefaultCurrency;
        if (string.IsNullOrWhiteSpace(record.CurrencyCode) ||
            string.Equals(record.CurrencyCode.Trim(), primaryCode, StringComparison.InvariantCultureIgnoreCase))
        {
            return decimal.One;
        }

        // The order's rate is rounded to 6 places away from zero, so 1.23456789 becomes 1.234568.
        // A zero or negative rate gives 1.
        return order.CurrencyRate > decimal.Zero
            ? Math.Round(order.CurrencyRate, 6, MidpointRounding.AwayFromZero)
            : decimal.One;
    }

    protected virtual async Task SkipRefundAsync(BexioRefundSync refund, Order order, BexioAccountingSettings settings, string reason)
    {
        // Skipped rows are not retried automatically, but QueueOrdersAsync and
        // RequeueSkippedRefundsAsync can set them back to Pending. No order note is written.
        refund.Status = BexioRefundStatus.Skipped;
        refund.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        refund.NextAttemptOnUtc = null;
        await _bexioOrderSyncService.UpdateRefundAsync(refund);
        await _bexioLogService.LogAsync(settings, refund.StoreId, BexioLogType.CreditNote, BexioLogLevel.Warning,
            $"{DescribeRefund(refund, order)} was not submitted: {reason}", null, refund.OrderId);
    }

    protected virtual async Task FailRefundAsync(BexioRefundSync refund, Order order, BexioAccountingSettings settings, string error,
        string details, bool retryable)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            // A fixed text replaces a blank error, so the log entry and the order note never end
            // in an empty reason.
            error = "The refund could not be submitted. Check the plugin log for the complete Bexio response.";
        }

        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        // RegisterFailedAttempt raises Attempts and sets the next attempt time; its result decides
        // between Abandoned and Failed.
        var abandoned = RegisterFailedAttempt(refund, settings, error, retryable);
        refund.Status = abandoned ? BexioRefundStatus.Abandoned : BexioRefundStatus.Failed;
        await _bexioOrderSyncService.UpdateRefundAsync(refund);

        var description = DescribeRefund(refund, order);
        await _bexioLogService.LogAsync(settings, refund.StoreId, BexioLogType.CreditNote, BexioLogLevel.Error,
            $"{description}: attempt {refund.Attempts}/{maxAttempts} failed. {error}", details, refund.OrderId);

        await AddOrderNoteAsync(refund.OrderId,
            $"{description}, attempt {refund.Attempts}/{maxAttempts} failed. {error}" +
            (abandoned ? "." : $". Will retry at {refund.NextAttemptOnUtc:u}."));
    }
}
