/*
 * Reads invoice state back from Bexio, mirrors it onto order sync and refund records, and marks
 * shop orders as paid. CheckDocumentStatusAsync fetches the invoices and credit invoices that are
 * due for a check. It passes each invoice to ApplyInvoiceStatusAsync, which copies status, number,
 * totals and link, derives the payment status and detects the step from draft to issued.
 * TryMarkOrderPaidAsync marks an order paid only when Bexio shows a real money payment, and
 * RetryMarkOrdersPaidAsync repeats it for records found by GetPaidNotMarkedAsync. A connection
 * problem ends the check and returns its error, and an invoice that is not found is marked
 * deleted.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services
{
    public partial class BexioAccountingService : IBexioAccountingService
    {
        protected virtual async Task<bool> TryMarkOrderPaidAsync(BexioOrderSync record, BexioAccountingSettings settings,
            BexioConnection connection)
        {
            // A set MarkedPaidOnUtc means the record was already handled, including the
            // credit-only case below, so such records are never checked again.
            if (!settings.MarkOrdersPaid || record.MarkedPaidOnUtc.HasValue)
                return false;

            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            // Only orders still Pending or Authorized are changed; the shop's own
            // CanMarkOrderAsPaid check must also pass.
            if (order == null || order.Deleted || (order.PaymentStatus != PaymentStatus.Pending &&
                                                   order.PaymentStatus != PaymentStatus.Authorized))
                return false;

            if (!_orderProcessingService.CanMarkOrderAsPaid(order))
                return false;

            var paymentResponse = await _bexioHttpClient.GetInvoicePaymentsAsync(connection, record.InvoiceId);
            // On a failed payment lookup, MarkedPaidOnUtc stays unset, so a later call tries
            // again.
            if (!paymentResponse.IsSuccess)
            {
                await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.PaymentStatus, BexioLogLevel.Warning,
                    $"Could not check payments for invoice '{record.InvoiceNumber}' (order '{order.CustomOrderNumber}'): {paymentResponse.Error}",
                    paymentResponse.FormatDetails(), order.Id);
                return false;
            }

            var payments = paymentResponse.Data ?? new List<BexioPayment>();

            // Only treat it as paid when there is an actual money payment.
            var realPayments = payments.Where(payment => payment.Value > 0 &&
                                                         payment.IsClientAccountRedemption != true &&
                                                         payment.CreditVoucherId == null).ToList();
            if (!realPayments.Any())
            {
                // Stamped even though the order stays unpaid, so an invoice settled only by credit
                // is not fetched again.
                record.MarkedPaidOnUtc = DateTime.UtcNow;
                await _bexioOrderSyncService.UpdateAsync(record);
                await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.PaymentStatus, BexioLogLevel.Warning,
                    $"Bexio invoice '{record.InvoiceNumber}' of order '{order.CustomOrderNumber}' is paid by credit note or account only, left open.",
                    paymentResponse.FormatDetails(), order.Id);
                return false;
            }

            await _orderProcessingService.MarkOrderAsPaidAsync(order);

            record.MarkedPaidOnUtc = DateTime.UtcNow;
            await _bexioOrderSyncService.UpdateAsync(record);

            // The dates are compared as strings, not parsed, and the highest one is shown.
            var lastPaymentDate = realPayments.Select(payment => payment.Date)
                .Where(date => !string.IsNullOrWhiteSpace(date))
                .OrderByDescending(date => date)
                .FirstOrDefault();

            await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.PaymentStatus, BexioLogLevel.Information,
                $"Order '{order.CustomOrderNumber}' marked as paid, Bexio invoice '{record.InvoiceNumber}' is fully paid" +
                (string.IsNullOrEmpty(lastPaymentDate) ? string.Empty : $" (last payment on {lastPaymentDate})"),
                paymentResponse.FormatDetails(), order.Id);

            await AddOrderNoteAsync(order.Id, $"Bexio invoice '{record.InvoiceNumber}' is fully paid.");

            return true;
        }

        protected virtual async Task<int> RetryMarkOrdersPaidAsync(int storeId, BexioAccountingSettings settings, BexioConnection connection)
        {
            if (!settings.MarkOrdersPaid)
                return 0;

            var markedPaid = 0;
            // Only records newer than MarkPaidRetryDays, up to MarkPaidRetryBatchSize of them, are
            // retried; the method returns how many orders were marked paid.
            var borderUtc = DateTime.UtcNow.AddDays(-BexioAccountingDefaults.MarkPaidRetryDays);

            var records = await _bexioOrderSyncService.GetPaidNotMarkedAsync(storeId, borderUtc, BexioAccountingDefaults.MarkPaidRetryBatchSize);
            foreach (var record in records)
            {
                if (!await TryMarkOrderPaidAsync(record, settings, connection))
                    continue;

                markedPaid++;
            }

            return markedPaid;
        }

        protected virtual async Task<(bool Changed, bool MarkedPaid)> ApplyInvoiceStatusAsync(BexioOrderSync record,
            BexioInvoice invoice, BexioAccountingSettings settings, BexioConnection connection, bool tryMarkPaid = true)
        {
            // Stamped and saved on every call, even when Bexio returns no status, so the record is
            // not due again at once.
            record.StatusCheckedOnUtc = DateTime.UtcNow;

            if (invoice?.StatusId == null)
            {
                await _bexioOrderSyncService.UpdateAsync(record);
                return (false, false);
            }

            var newStatusId = invoice.StatusId.Value;
            var oldStatusId = record.InvoiceStatusId;
            var oldPaymentStatus = record.PaymentStatus;

            // A change means a new status, a different non-empty number or a different total.
            // Updates to the tax total or network link alone do not count.
            var changed = newStatusId != oldStatusId ||
                          (!string.IsNullOrWhiteSpace(invoice.DocumentNr) &&
                           !string.Equals(record.InvoiceNumber, invoice.DocumentNr, StringComparison.InvariantCulture)) ||
                          (invoice.Total.HasValue && invoice.Total.Value != record.InvoiceTotal);

            record.InvoiceStatusId = newStatusId;

            if (!string.IsNullOrWhiteSpace(invoice.DocumentNr))
                record.InvoiceNumber = CommonHelper.EnsureMaximumLength(invoice.DocumentNr, BexioAccountingDefaults.MaxNumberLength);

            if (invoice.Total.HasValue)
                record.InvoiceTotal = invoice.Total.Value;

            if (invoice.TotalTaxes.HasValue)
                record.InvoiceTaxTotal = invoice.TotalTaxes.Value;

            if (!string.IsNullOrWhiteSpace(invoice.NetworkLink))
                record.NetworkLink = GetSafeNetworkLink(invoice.NetworkLink);

            record.PaymentStatus = ToPaymentStatus(newStatusId);

            // PaidOnUtc keeps the first time the invoice was seen as paid.
            if (record.PaymentStatus == BexioPaymentStatus.Paid && oldPaymentStatus != BexioPaymentStatus.Paid)
                record.PaidOnUtc = record.PaidOnUtc ?? DateTime.UtcNow;

            // Issued means leaving Draft for any status except Cancelled; Draft to Cancelled is
            // not issued.
            var issued = oldStatusId == (int)BexioInvoiceStatus.Draft && newStatusId != (int)BexioInvoiceStatus.Draft && newStatusId != (int)BexioInvoiceStatus.Cancelled;
            if (issued)
            {
                record.IssuedOnUtc = record.IssuedOnUtc ?? DateTime.UtcNow;

                // A document is queued only once, and only when invoice email or order notes are
                // configured.
                if (record.DocumentStatus == BexioDocumentStatus.NotRequested &&
                    (settings.InvoiceEmailMode != InvoiceEmailMode.None || settings.AddInvoiceToOrderNotes))
                    record.DocumentStatus = BexioDocumentStatus.Pending;
            }

            // Saved before the side effects below, so the new state is kept even if logging or
            // marking paid fails.
            await _bexioOrderSyncService.UpdateAsync(record);

            // An unchanged paid invoice still tries the marking, so an order left unmarked by an
            // earlier failure is caught on each check.
            if (!changed)
            {
                return (false, tryMarkPaid && record.PaymentStatus == BexioPaymentStatus.Paid &&
                               await TryMarkOrderPaidAsync(record, settings, connection));
            }

            if (issued)
            {
                // Refunds that were skipped are queued again once their invoice is issued.
                await RequeueSkippedRefundsAsync(record.OrderId);

                await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.PaymentStatus, BexioLogLevel.Information,
                    $"Order '{record.OrderId}': Bexio invoice '{record.InvoiceNumber}' is issued.", null,
                    record.OrderId);
            }

            if (record.PaymentStatus == BexioPaymentStatus.Cancelled && oldPaymentStatus != BexioPaymentStatus.Cancelled)
            {
                await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.PaymentStatus, BexioLogLevel.Warning,
                    $"Bexio invoice '{record.InvoiceNumber}' of order '{record.OrderId}' was cancelled.", null,
                    record.OrderId);
            }

            return (true, tryMarkPaid && record.PaymentStatus == BexioPaymentStatus.Paid &&
                          await TryMarkOrderPaidAsync(record, settings, connection));
        }

        protected virtual async Task MarkInvoiceDeletedAsync(BexioOrderSync record, BexioAccountingSettings settings)
        {
            record.InvoiceStatusId = (int)BexioInvoiceStatus.MarkedForDeletion;
            record.PaymentStatus = BexioPaymentStatus.None;
            record.StatusCheckedOnUtc = DateTime.UtcNow;
            record.LastError = $"Invoice '{record.InvoiceNumber}' does not exist in Bexio (ID {record.InvoiceId}).";

            await _bexioOrderSyncService.UpdateAsync(record);

            await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.PaymentStatus, BexioLogLevel.Warning,
                $"Invoice '{record.InvoiceNumber}' of order '{record.OrderId}' no longer exists in Bexio and was marked deleted.", null,
                record.OrderId);
        }

        protected virtual async Task<string> CheckDocumentStatusAsync(int storeId, BexioAccountingSettings settings,
            BexioConnection connection, BexioRunResult runResult)
        {
            foreach (var record in await _bexioOrderSyncService.GetDueStatusChecksAsync(storeId, BexioAccountingDefaults.StatusCheckBatchSize))
            {
                // Records belonging to another Bexio company are only stamped as checked, without
                // an API call.
                if (IsOtherCompany(record.CompanyId, connection))
                {
                    record.StatusCheckedOnUtc = DateTime.UtcNow;
                    await _bexioOrderSyncService.UpdateAsync(record);
                    continue;
                }

                var response = await _bexioHttpClient.GetInvoiceAsync(connection, record.InvoiceId);
                if (!response.IsSuccess || response.Data == null)
                {
                    // A connection problem returns its error at once, which ends the store's run.
                    if (response.IsConnectionProblem)
                        return response.Error;

                    if (response.IsNotFound)
                    {
                        // Deleted in Bexio, stop checking it.
                        await MarkInvoiceDeletedAsync(record, settings);
                        continue;
                    }

                    // Other errors stamp the check time so the record waits for its next turn, and
                    // are logged.
                    record.StatusCheckedOnUtc = DateTime.UtcNow;
                    await _bexioOrderSyncService.UpdateAsync(record);

                    await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.PaymentStatus, BexioLogLevel.Error,
                        $"Could not check invoice '{record.InvoiceNumber}' in Bexio: {response.Error}",
                        response.FormatDetails(), record.OrderId);

                    continue;
                }

                var statusResult = await ApplyInvoiceStatusAsync(record, response.Data, settings, connection);
                if (statusResult.MarkedPaid)
                    runResult.OrdersMarkedPaid++;
            }

            // Credit invoices of refunds are checked the same way, up to
            // CreditStatusCheckBatchSize per run.
            foreach (var refund in await _bexioOrderSyncService.GetDueCreditStatusChecksAsync(storeId, BexioAccountingDefaults.CreditStatusCheckBatchSize))
            {
                if (IsOtherCompany(refund.CompanyId, connection))
                {
                    // A refund of another company is saved without changes and not fetched.
                    await _bexioOrderSyncService.UpdateRefundAsync(refund);
                    continue;
                }

                var response = await _bexioHttpClient.GetInvoiceAsync(connection, refund.CreditInvoiceId);
                if (!response.IsSuccess || response.Data == null)
                {
                    if (response.IsConnectionProblem)
                        return response.Error;

                    if (response.IsNotFound)
                        refund.CreditInvoiceStatusId = (int)BexioInvoiceStatus.MarkedForDeletion;

                    await _bexioOrderSyncService.UpdateRefundAsync(refund);
                    continue;
                }

                // A missing status keeps the previously stored one.
                refund.CreditInvoiceStatusId = response.Data.StatusId ?? refund.CreditInvoiceStatusId;

                if (!string.IsNullOrWhiteSpace(response.Data.DocumentNr))
                    refund.CreditInvoiceNumber = CommonHelper.EnsureMaximumLength(response.Data.DocumentNr, BexioAccountingDefaults.MaxNumberLength);

                await _bexioOrderSyncService.UpdateRefundAsync(refund);
            }

            // Null tells the caller that no step asked to stop the run.
            return null;
        }
    }
}
