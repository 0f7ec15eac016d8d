/*
 * Finishes an order's Bexio upload by writing the outcome into its BexioOrderSync record, and also
 * records skipped or postponed queue items. LinkUploadedAsync links the new invoice first and
 * saves the record. It then reads the invoice back, corrects rounding on a draft and may issue it.
 * It saves again, logs, adds an order note, requeues skipped refunds and, for a cancelled order,
 * runs the cancellation handling. SkipRecordAsync and PostponeAsync only store an error and a
 * retry time, log it and return a result. PostponeAsync's result has StopRun set, which ends the
 * current run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Represents the Bexio accounting service
/// </summary>
public partial class BexioAccountingService : IBexioAccountingService
{
    #region Methods

    #region Private

    /// <summary>
    /// Links the newly uploaded invoice, logging the result and applying any company specific rounding
    /// </summary>
    protected virtual async Task<BexioUploadResult> LinkUploadedAsync(BexioOrderSync record, Order order,
        BexioAccountingSettings settings, BexioConnection connection, int invoiceId,
        BexioInvoiceDraft draft, BexioResponse<BexioInvoice> response, bool alreadyExisted)
    {
        // The draft's warnings are copied into a new list, so the warnings added below never
        // change draft.Warnings.
        var warnings = draft.Warnings.ToList();
        // Collects the formatted text of each Bexio call made here. They are joined with blank
        // lines for the log details and for the failure text of FailUploadAsync.
        var details = new List<string>();

        // With a null response its details are skipped. The status then falls back to draft, the
        // total to the draft's expected total, and RequestJson and ResponseJson of the result stay
        // null.
        if (response != null)
            details.Add(response.FormatDetails());

        // Clears all retry state (attempts back to 0, error, next attempt and the uncertainty
        // fields), so the record no longer counts as a pending or uncertain upload.
        record.Status = BexioSyncStatus.Uploaded;
        record.InvoiceId = invoiceId;
        record.MwstTypeId = draft.MwstType;
        record.CurrencyCode = draft.CurrencyCode;
        record.CompanyId = connection.CompanyId;
        // The contact from the draft wins; without one the record keeps its earlier contact.
        record.ContactId = draft.Invoice?.ContactId ?? record.ContactId;
        // ??= keeps the first upload time when an invoice is linked again.
        record.UploadedOnUtc ??= DateTime.UtcNow;
        record.Attempts = 0;
        record.LastError = null;
        record.NextAttemptOnUtc = null;
        record.UncertainSinceUtc = null;
        record.UncertainReference = null;
        record.InvoiceStatusId = response?.Data?.StatusId ?? BexioAccountingDefaults.StatusDraft;
        record.InvoiceTotal = response?.Data?.Total ?? draft.ExpectedTotal;

        // First save, before any further Bexio call, so the invoice id is already stored even when
        // a later call fails.
        await _bexioOrderSyncService.UpdateAsync(record);

        // The read-back supplies the real number, status and totals. If it fails, only a warning
        // is added and the record keeps the values set above.
        var getInvoice = await _bexioHttpClient.GetInvoiceAsync(connection, invoiceId);
        details.Add(getInvoice.FormatDetails());

        var invoice = getInvoice.IsSuccess ? getInvoice.Data : null;
        if (invoice != null)
        {
            var roundingFailed = false;

            // Only a draft can still get the rounding correction. AppendCorrectionAsync returns
            // the corrected invoice and an error text, and its third value is not used here.
            if (invoice.StatusId == BexioAccountingDefaults.StatusDraft)
            {
                //correct any rounding difference first, then issue
                var (corrected, roundingError, _) = await AppendCorrectionAsync(connection, draft.UnitId, draft.RoundingAccountId, invoice,
                    draft.ExpectedTotal, draft.CurrencyCode, draft.Language, draft.RoundFactor, draft.ZeroTaxId,
                    details, warnings);

                //a partially accepted correction leaves a draft whose total no longer matches the order while the document number
                //is already consumed, so a fresh invoice is uploaded on the next run instead of leaving the order stuck
                if (!string.IsNullOrEmpty(roundingError) && !alreadyExisted)
                {
                    // Deleting happens only for an invoice this upload created; an invoice that
                    // already existed is never deleted here.
                    var deleteInvoice = await _bexioHttpClient.DeleteInvoiceAsync(connection, invoiceId);
                    details.Add(deleteInvoice.FormatDetails());

                    // NotFound counts like success, since the invoice is gone either way.
                    if (deleteInvoice.IsSuccess || deleteInvoice.IsNotFound)
                    {
                        // Resets the record to pending with no invoice, so the next run uploads a
                        // fresh invoice with a new upload time.
                        record.Status = BexioSyncStatus.Pending;
                        record.InvoiceId = 0;
                        record.InvoiceStatusId = 0;
                        record.InvoiceTotal = decimal.Zero;
                        record.UploadedOnUtc = null;

                        // The failure is logged with the Tax log type, and the error names the
                        // discarded document number.
                        return await FailUploadAsync(record, order, settings,
                            $"{roundingError} The draft invoice {invoice.DocumentNr} could not be kept and will be re-uploaded.",
                            string.Join(Environment.NewLine + Environment.NewLine, details), BexioLogType.Tax, false);
                    }

                    // When deletion fails, the draft stays linked and only a warning is kept.
                    // roundingFailed then stops it from being issued.
                    warnings.Add($"{roundingError} The draft invoice {invoice.DocumentNr} could not be removed and must be checked manually ({deleteInvoice.Error}).");
                }
                else if (!string.IsNullOrEmpty(roundingError))
                    warnings.Add($"{roundingError} It will be retried once the draft has been checked.");

                // Set for both the new and the already existing invoice, so a draft whose total
                // may not match the order is never issued.
                roundingFailed = !string.IsNullOrEmpty(roundingError);
                // From here on every field is read from the corrected invoice.
                invoice = corrected;
            }

            //a draft is left untouched when issuing is off, the rounding correction failed or the order is cancelled
            if (settings.IssueInvoices && invoice.StatusId == BexioAccountingDefaults.StatusDraft && !roundingFailed &&
                order.OrderStatus != OrderStatus.Cancelled)
            {
                // Reached only for a draft, with issuing enabled, a successful correction and an
                // order that isn't cancelled. If issuing fails, the invoice stays a draft with a
                // warning.
                var issue = await _bexioHttpClient.IssueInvoiceAsync(connection, invoiceId);
                details.Add(issue.FormatDetails());

                if (issue.IsSuccess)
                {
                    // The status is set locally to pending rather than read back again.
                    invoice.StatusId = BexioAccountingDefaults.StatusPending;
                    record.IssuedOnUtc = DateTime.UtcNow;
                }
                else
                    warnings.Add("The invoice could not be issued: " + issue.Error);
            }
            else if (invoice.StatusId != BexioAccountingDefaults.StatusDraft)
                record.IssuedOnUtc ??= DateTime.UtcNow;

            // The number is cut to MaxNumberLength. Each field below keeps its earlier value when
            // Bexio returns none, except the tax total, which falls back to zero.
            record.InvoiceNumber = CommonHelper.EnsureMaximumLength(invoice.DocumentNr, BexioAccountingDefaults.MaxNumberLength);
            record.InvoiceStatusId = invoice.StatusId ?? record.InvoiceStatusId;
            // Bexio's Mwst type is converted together with its net flag, and only when Bexio
            // returned a type.
            record.MwstTypeId = invoice.MwstType.HasValue ? BexioAccountingDefaults.FromBexioMwstType(invoice.MwstType.Value, invoice.MwstIsNet) : record.MwstTypeId;
            record.InvoiceTotal = invoice.Total ?? record.InvoiceTotal;
            record.InvoiceTaxTotal = invoice.TotalTaxes ?? decimal.Zero;
            record.ContactId = invoice.ContactId ?? record.ContactId;

            record.NetworkLink = GetSafeNetworkLink(invoice.NetworkLink);
            record.StatusCheckedOnUtc = DateTime.UtcNow;
        }
        else
            warnings.Add("The invoice could not be read back from Bexio: " + getInvoice.Error);

        // Payment status follows the final invoice status. When the read-back failed, it follows
        // the status taken from the upload response.
        record.PaymentStatus = ToPaymentStatus(record.InvoiceStatusId);
        // A document snapshot is needed when invoices are emailed in any mode or added to order
        // notes; otherwise no document is required.
        record.DocumentStatus = settings.InvoiceEmailMode != InvoiceEmailMode.None || settings.AddInvoiceToOrderNotes
            ? BexioDocumentStatus.SnapshotStored
            : BexioDocumentStatus.NotRequired;

        // Second save, holding the read-back, correction and issue results.
        await _bexioOrderSyncService.UpdateAsync(record);

        // Without a document number the text "with status …" stands in its place. For example, the
        // note then reads "as invoice with status Draft.".
        var number = string.IsNullOrWhiteSpace(record.InvoiceNumber) ? $"with status {DescribeInvoiceStatus(record.InvoiceStatusId)}." : record.InvoiceNumber;
        // Used only in the message for a new upload. Any Mwst type other than the two named reads
        // "no tax".
        var taxText = draft.MwstType switch
        {
            BexioAccountingDefaults.MwstTypeExcluding => "reverse charge",
            BexioAccountingDefaults.MwstTypeExempt => "tax exempt",
            _ => "no tax"
        };

        // A re-link reports ReSynced, a new upload Uploaded. Warnings are joined by newlines, and
        // the field is null when there are none.
        var result = new BexioUploadResult
        {
            Outcome = alreadyExisted ? BexioUploadResult.UploadOutcome.ReSynced : BexioUploadResult.UploadOutcome.Uploaded,
            InvoiceId = record.InvoiceId,
            InvoiceNumber = number,
            InvoiceStatusId = record.InvoiceStatusId,
            InvoiceTotal = record.InvoiceTotal,
            ContactId = record.ContactId,
            RequestJson = response?.RequestBody,
            ResponseJson = response?.Body,
            Warnings = warnings.Any() ? string.Join(Environment.NewLine, warnings) : null
        };

        // A re-link gets a short message; a new upload also gives status, total with two decimals,
        // currency and tax text.
        var message = alreadyExisted
            ? $"Order {order.CustomOrderNumber} was already on Bexio as {number}; the reference has been linked back."
            : $"Order {order.CustomOrderNumber} was uploaded to Bexio as {number} ({DescribeInvoiceStatus(record.InvoiceStatusId)}), total {record.InvoiceTotal:0.00} {record.CurrencyCode}, {taxText}.";

        // Logged as a warning when there are warnings or the invoice already existed, otherwise as
        // information. Warnings are appended to the message, separated by spaces.
        await _bexioLogService.LogAsync(settings, order.StoreId, BexioLogType.OrderUpload, warnings.Any() || alreadyExisted ? BexioLogLevel.Warning : BexioLogLevel.Information,
            message + (warnings.Any() ? " Warnings: " + string.Join(" ", warnings) : string.Empty), string.Join(Environment.NewLine + Environment.NewLine, details), order.Id);

        // The order note is added for re-links too, not only for new uploads.
        await AddOrderNoteAsync(order.Id, $"The order was uploaded to Bexio as invoice {number} ({DescribeInvoiceStatus(record.InvoiceStatusId)}, id {record.InvoiceId}).");

        //any refund that was skipped earlier because this order had no Bexio reference can be pushed now
        await RequeueSkippedRefundsAsync(order.Id);

        //a cancelled order is handled right away, now that the reference exists
        if (order.OrderStatus == OrderStatus.Cancelled)
            await HandleOrderCancelledAsync(order);

        // The result is built before the follow-up steps, so refund requeueing and cancellation
        // handling don't change it.
        return result;
    }

    /// <summary>
    /// Records a skipped queue item
    /// </summary>
    protected virtual async Task<BexioUploadResult> SkipRecordAsync(BexioOrderSync record, Order order,
        BexioAccountingSettings settings, string reason)
    {
        // Skipping is final: no next attempt is set and the result is not retryable. The reason is
        // cut to 4000 characters.
        record.Status = BexioSyncStatus.Skipped;
        record.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        record.NextAttemptOnUtc = null;
        await _bexioOrderSyncService.UpdateAsync(record);

        // Logged with the store and order id of the record rather than of the order.
        await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.OrderUpload, BexioLogLevel.Warning,
            $"Order {GetOrderNumber(order, record)} was not uploaded: {reason}", null, record.OrderId);

        // Carries the reason as ErrorMessage so the caller can show why nothing was uploaded.
        return new BexioUploadResult { Outcome = BexioUploadResult.UploadOutcome.Skipped, ErrorMessage = reason, Retryable = false };
    }

    /// <summary>
    /// Postpones the record and stops this run, because the problem requires Bexio to be online
    /// </summary>
    protected virtual async Task<BexioUploadResult> PostponeAsync(BexioOrderSync record, Order order,
        BexioAccountingSettings settings, string error, DateTime? retryAtUtc)
    {
        // The status and attempt count are left unchanged; only the error and the next attempt
        // time, taken from GetPostponeUntilUtc, are stored.
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        record.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);
        await _bexioOrderSyncService.UpdateAsync(record);

        // Logged as an error, so it is kept even in errors-only log mode. The message gives the
        // time the queue is processed again in universal format.
        await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.OrderUpload, BexioLogLevel.Error,
            $"Bexio could not be reached: {error} This happened while uploading order {GetOrderNumber(order, record)}. The run was stopped and the queue will be processed again at {record.NextAttemptOnUtc:u}.", null, record.OrderId);

        // StopRun tells the caller to end the run; Retryable is left at its default.
        return new BexioUploadResult { Outcome = BexioUploadResult.UploadOutcome.Failed, ErrorMessage = error, StopRun = true };
    }

    #endregion

    #endregion
}
