/*
 * Settles one queued refund or void record against the Bexio invoice that was synced for its
 * order. SendRefundAsync first checks the local state: the order exists, the invoice sync record
 * is uploaded, the settings allow it and the company matches. It then reads the live invoice from
 * Bexio and picks one of three outcomes: delete a draft, cancel an open unpaid invoice, or record
 * a manual refund. The refund and invoice sync records are changed in place and saved through
 * _bexioOrderSyncService. The returned tuple reports success (true), failure (false) or
 * skipped/deferred (null), and separately whether the record was postponed for a connection
 * problem.
 */
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Net.Mime;
using System.Text.Encodings.Web;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Infrastructure.Cache;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.ExportImport;
using Nop.Services.ExportImport.Help;
using Nop.Services.Helpers;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// BexioAccounting service
/// </summary>
public partial class BexioAccountingService : IBexioAccountingService
{
    #region Utilities
    /// <summary>
    /// Most skip paths return (null, false), hard failures return (false, false), connection
    /// problems return (null, true) and handled refunds return (true, false). The
    /// known-credit-invoice path returns whatever CompleteKnownCreditInvoiceAsync yields.
    /// </summary>
    protected virtual async Task<(bool? Synced, bool Postponed)> SendRefundAsync(
        BexioRefundSync refund,
        BexioAccountingSettings settings,
        BexioConnection connection,
        UploadSource source)
    {
        var order = await _orderService.GetOrderByIdAsync(refund.OrderId);

        if (order is null)
        {
            await SkipRefundAsync(refund, null, settings, "Nicht synchronisiert: Bestellung wurde nicht gefunden.");

            return (null, false);
        }

        var invoice = await _bexioOrderSyncService.GetByOrderIdAsync(refund.OrderId);

        // A recorded credit invoice id sends the refund to completion before any status checks.
        // This applies even when the invoice sync record is not Uploaded.
        if (invoice is not null && refund.CreditInvoiceId > 0)
            return await CompleteKnownCreditInvoiceAsync(refund, invoice, order, settings, connection);

        // The pattern also matches when no sync record exists, when InvoiceId is zero or negative,
        // or when the status is anything but Uploaded.
        if (invoice is not { InvoiceId: > 0, Status: BexioSyncStatus.Uploaded })
        {
            if (invoice is { Status: BexioSyncStatus.Pending or BexioSyncStatus.RetryPending })
            {
                refund.LastError = "Die ursprüngliche Bexio-Rechnung wurde noch nicht synchronisiert. Die Erstattung wird später erneut geprüft.";
                // The refund is not skipped here, only rescheduled ten minutes ahead, so it is
                // checked again once the invoice upload has finished. It is not reported as
                // postponed.
                refund.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(10);
                await _bexioOrderSyncService.UpdateRefundAsync(refund);

                return (null, false);
            }

            await SkipRefundAsync(refund, order, settings, invoice?.Status == BexioSyncStatus.Voided
                ? "Nicht synchronisiert: Die ursprüngliche Bexio-Rechnung ist bereits storniert."
                : "Nicht synchronisiert: Keine gültige Bexio-Rechnung vorhanden.");

            return (null, false);
        }

        // Voids are gated by VoidCancelledOrders and full or partial refunds by SyncRefunds. A
        // manual upload ignores both settings.
        if ((refund.RefundType == BexioRefundType.Void ? !settings.VoidCancelledOrders : !settings.SyncRefunds) &&
            source != UploadSource.Manual)
        {
            await SkipRefundAsync(
                refund,
                order,
                settings,
                refund.RefundType == BexioRefundType.Void
                    ? "Nicht synchronisiert: Stornierungen dürfen in den Einstellungen nicht an Bexio übertragen werden."
                    : "Nicht synchronisiert: Erstattungen dürfen in den Einstellungen nicht an Bexio übertragen werden.");

            return (null, false);
        }

        // The company check runs only when both company ids are present; an empty id on either
        // side lets the refund through.
        if (!string.IsNullOrWhiteSpace(invoice.CompanyId) && !string.IsNullOrWhiteSpace(connection.CompanyId) &&
            !string.Equals(invoice.CompanyId, connection.CompanyId, StringComparison.InvariantCultureIgnoreCase))
        {
            await SkipRefundAsync(refund, order, settings, $"Not synchronised: invoice {invoice.InvoiceNumber} belongs to a different Bexio company.");

            return (null, false);
        }

        // The live invoice is read so that the decisions below use Bexio's current status and
        // totals, not the cached record.
        var invoiceResponse = await _bexioHttpClient.GetInvoiceAsync(connection, invoice.InvoiceId);
        var bexioInvoice = invoiceResponse.Data;

        if (!invoiceResponse.IsSuccess || bexioInvoice is null)
        {
            // Connection problems are deferred until RetryAtUtc. A missing invoice marks the local
            // record deleted and skips the refund. Any other API error fails the refund as
            // retryable.
            if (invoiceResponse.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, invoiceResponse.Error, invoiceResponse.RetryAtUtc);

                return (null, true);
            }

            if (invoiceResponse.IsNotFound)
            {
                await MarkInvoiceDeletedAsync(invoice, settings);
                await SkipRefundAsync(refund, order, settings, $"Not synchronised: invoice {invoice.InvoiceNumber} was deleted in Bexio.");

                return (null, false);
            }

            await FailRefundAsync(refund, order, settings,
                $"Not synchronised: invoice {invoice.InvoiceNumber}: Bexio API reported an error reading the invoice: {invoiceResponse.Error}",
                invoiceResponse.FormatDetails(),
                true);

            return (false, false);
        }

        await ApplyInvoiceStatusAsync(invoice, bexioInvoice, settings, connection, false);
        var details = invoiceResponse.FormatDetails();

        // An invoice already cancelled in Bexio needs no further action. Only a void also marks
        // the local record Voided, so that later voids for this order see that status.
        if (bexioInvoice.StatusId == (int)BexioInvoiceStatus.Cancelled)
        {
            if (refund.RefundType == BexioRefundType.Void)
            {
                invoice.Status = BexioSyncStatus.Voided;
                await _bexioOrderSyncService.UpdateAsync(invoice);
            }

            await SkipRefundAsync(refund, order, settings, $"Not synchronised: invoice {invoice.InvoiceNumber} is cancelled in Bexio.");

            return (null, false);
        }

        var previousRefunds = await _bexioOrderSyncService.GetRefundsByOrderIdAsync(order.Id);
        // Anything not Partial (Full or Void) counts as covering the whole order.
        var fullOrVoid = refund.RefundType != BexioRefundType.Partial;
        decimal? correction = null;

        if (refund.RefundType == BexioRefundType.Void)
        {
            // The sum covers earlier non-void refunds of this order that were created or recorded
            // manually, excluding the current record.
            var credited = previousRefunds
                .Where(item => item.Id != refund.Id && item.RefundType != BexioRefundType.Void &&
                    item.Status is BexioRefundStatus.Created or BexioRefundStatus.Manual)
                .Sum(item => item.Amount);

            if (credited > decimal.Zero)
            {
                var exchangeRate = await GetInvoiceCurrencyRateAsync(invoice, order);
                // Example: Bexio total 108.00 and rate 1.08 give an original amount of 100.00.
                // With 30.00 already credited, the correction is 70.00 and refund.Amount becomes
                // 70.00. With 100.00 credited, the correction is 0 and the void is skipped.
                var originalAmount = Math.Round((bexioInvoice.Total ?? invoice.InvoiceTotal) / exchangeRate, 2, MidpointRounding.AwayFromZero);
                correction = Math.Round(originalAmount - credited, 2, MidpointRounding.AwayFromZero);

                if (correction <= decimal.Zero)
                {
                    await SkipRefundAsync(refund, order, settings, $"Not synchronised: invoice {invoice.InvoiceNumber} has already been voided in Bexio.");

                    return (null, false);
                }

                refund.Amount = correction.Value;
            }
        }

        // A draft can only be deleted outright by a full refund or void with no earlier credits. A
        // set correction means part of the order was already credited, so deleting would remove
        // more than is owed.
        if (bexioInvoice.StatusId == (int)BexioInvoiceStatus.Draft)
        {
            if (!fullOrVoid || correction.HasValue)
            {
                await SkipRefundAsync(refund, order, settings, "Not synchronised: a draft invoice can be deleted only when the complete order is cancelled or refunded.");

                return (null, false);
            }

            var deleteResponse = await _bexioHttpClient.DeleteInvoiceAsync(connection, invoice.InvoiceId);

            // A NotFound reply counts as success because the draft is already gone.
            if (!deleteResponse.IsSuccess && !deleteResponse.IsNotFound)
            {
                if (deleteResponse.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, deleteResponse.Error, deleteResponse.RetryAtUtc);

                    return (null, true);
                }

                await FailRefundAsync(refund, order, settings,
                    $"Could not delete draft invoice {invoice.InvoiceNumber}: Bexio API reported an error: {deleteResponse.Error}",
                    deleteResponse.FormatDetails(),
                    true);

                return (false, false);
            }

            invoice.Status = BexioSyncStatus.Voided;
            invoice.InvoiceStatusId = (int)BexioInvoiceStatus.MarkedForDeletion;
            invoice.PaymentStatus = BexioPaymentStatus.Cancelled;
            // A document already marked Sent keeps that status; any other document status becomes
            // NotSent.
            invoice.DocumentStatus = invoice.DocumentStatus == BexioDocumentStatus.Sent
                ? invoice.DocumentStatus
                : BexioDocumentStatus.NotSent;
            await _bexioOrderSyncService.UpdateAsync(invoice);

            refund.CompanyId = connection.CompanyId;
            await CompleteRefundAsync(
                refund,
                order,
                settings,
                BexioRefundMethod.DeleteDraft,
                $"{DescribeRefund(refund, order)}; draft invoice {invoice.InvoiceNumber} was deleted in Bexio.",
                deleteResponse.FormatDetails(),
                null);

            return (true, false);
        }

        // A missing received-payments total is treated as nothing paid.
        var alreadyApplied = bexioInvoice.TotalReceivedPayments ?? decimal.Zero;

        // Cancellation is tried only for a whole-order refund without prior credits, with nothing
        // paid, and while Bexio shows the invoice as Pending or Open.
        if (fullOrVoid && !correction.HasValue && alreadyApplied == decimal.Zero &&
            bexioInvoice.StatusId is (int)BexioInvoiceStatus.Pending or (int)BexioInvoiceStatus.Open)
        {
            var cancelResponse = await _bexioHttpClient.CancelInvoiceAsync(connection, invoice.InvoiceId);

            if (cancelResponse.IsSuccess)
            {
                invoice.Status = BexioSyncStatus.Voided;
                invoice.InvoiceStatusId = (int)BexioInvoiceStatus.Cancelled;
                invoice.PaymentStatus = BexioPaymentStatus.Cancelled;
                await _bexioOrderSyncService.UpdateAsync(invoice);

                refund.CompanyId = connection.CompanyId;
                await CompleteRefundAsync(
                    refund,
                    order,
                    settings,
                    BexioRefundMethod.CancelInvoice,
                    $"{DescribeRefund(refund, order)} by cancelling Bexio invoice {invoice.InvoiceNumber}.",
                    $"{details}{Environment.NewLine}{Environment.NewLine}{cancelResponse.FormatDetails()}",
                    null);

                return (true, false);
            }

            if (cancelResponse.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, cancelResponse.Error, cancelResponse.RetryAtUtc);

                return (null, true);
            }

            // A validation error (for example, Bexio refusing the cancel) is not a failure. It
            // falls through to a manual refund record, with the cancel response appended to the
            // details. Other errors fail the refund.
            if (!cancelResponse.IsValidationError)
            {
                await FailRefundAsync(refund, order, settings,
                    $"Not synchronised: invoice {invoice.InvoiceNumber}: Bexio API reported an error cancelling the invoice: {cancelResponse.Error}",
                    cancelResponse.FormatDetails(),
                    true);

                return (false, false);
            }

            details = $"{details}{Environment.NewLine}{Environment.NewLine}{cancelResponse.FormatDetails()}";
        }

        // This is reached for partial refunds, voids with a correction, invoices with payments or
        // in other statuses, and refused cancellations. Each of these ends as a manual refund
        // record reported as handled.
        await RecordManualRefundAsync(
            refund,
            invoice,
            order,
            settings,
            "Created a manual refund record because the cancellation is already booked or cashed. Automatic Bexio cancellation was not attempted.",
            details);

        return (true, false);
    }
    #endregion
}
