/*
 * Moves a refund sync row between its states after a submission attempt. It can postpone the row,
 * complete it, record it as a manual refund, or return skipped rows to the queue. It also finishes
 * a credit invoice that Bexio already knows by id. Each path saves the refund row before logging,
 * and the complete and manual paths also write an order note. For a void, the order's invoice
 * record is marked Voided, which makes QueueOrdersAsync leave that order alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services
{
    public partial class BexioAccountingService : IBexioAccountingService
    {
        protected virtual async Task PostponeRefundAsync(BexioRefundSync refund, BexioAccountingSettings settings,
            string error, DateTime? retryAtUtc)
        {
            // Postponing leaves Status and Attempts unchanged, so a connection problem does not
            // use up a retry.
            refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            refund.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);
            await _bexioOrderSyncService.UpdateRefundAsync(refund);
            await _bexioLogService.LogAsync(settings, refund.StoreId, BexioLogType.CreditNote, BexioLogLevel.Error,
                $"Bexio refund sync postponed: {error} Retry after {refund.NextAttemptOnUtc:O}.",
                null, refund.OrderId);
        }

        protected virtual async Task CompleteRefundAsync(BexioRefundSync refund, Order order, BexioAccountingSettings settings,
            BexioRefundMethod method, string message, string details, string warning = null)
        {
            // Completing clears every retry and uncertainty field. A warning, if given, stays in
            // LastError and raises the log level to Warning.
            refund.Status = BexioRefundStatus.Created;
            refund.RefundMethod = method;
            refund.Attempts = 0;
            refund.LastError = string.IsNullOrEmpty(warning) ? null : CommonHelper.EnsureMaximumLength(warning, 4000);
            refund.NextAttemptOnUtc = null;
            refund.UncertainSinceUtc = null;
            refund.UncertainReference = null;
            refund.CompletedOnUtc = DateTime.UtcNow;
            await _bexioOrderSyncService.UpdateRefundAsync(refund);

            await _bexioLogService.LogAsync(settings, refund.StoreId, BexioLogType.CreditNote,
                string.IsNullOrEmpty(warning) ? BexioLogLevel.Information : BexioLogLevel.Warning,
                message + (string.IsNullOrEmpty(warning) ? string.Empty : " " + warning), details, refund.OrderId);
            await AddOrderNoteAsync(refund.OrderId, message);
        }

        protected virtual async Task RecordManualRefundAsync(BexioRefundSync refund, BexioOrderSync record, Order order,
            BexioAccountingSettings settings, string reason, string details)
        {
            var explanation = $"Local refund of {refund.Amount:0.00} (Bexio invoice {record.InvoiceNumber}) was recorded "
                              + "manually. The accounting partner must reverse the invoice in Bexio and process the "
                              + "payment refund manually.";

            // The Manual status takes the row out of automatic processing. The company of the
            // invoice record is copied so the row points to the same Bexio company.
            refund.Status = BexioRefundStatus.Manual;
            refund.RefundMethod = BexioRefundMethod.Manual;
            refund.Attempts = 0;
            refund.NextAttemptOnUtc = null;
            refund.UncertainSinceUtc = null;
            refund.UncertainReference = null;
            refund.CompanyId = record.CompanyId;
            refund.CompletedOnUtc = DateTime.UtcNow;
            // A given reason is placed before the standard explanation; a blank reason leaves only
            // the explanation.
            refund.LastError = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(reason)
                ? explanation : reason + " " + explanation, 4000);
            await _bexioOrderSyncService.UpdateRefundAsync(refund);

            // A manual void still marks the invoice record Voided.
            if (refund.RefundType == BexioRefundType.Void && record.Status != BexioSyncStatus.Voided)
            {
                record.Status = BexioSyncStatus.Voided;
                await _bexioOrderSyncService.UpdateAsync(record);
            }

            await _bexioLogService.LogAsync(settings, refund.StoreId, BexioLogType.CreditNote, BexioLogLevel.Warning,
                DescribeRefund(refund, order) + " " + refund.LastError, details, refund.OrderId);
            await AddOrderNoteAsync(refund.OrderId, DescribeRefund(refund, order) + ". " + refund.LastError);
        }

        protected virtual async Task RequeueSkippedRefundsAsync(int orderId)
        {
            var refunds = await _bexioOrderSyncService.GetRefundsByOrderIdAsync(orderId);
            foreach (var refund in refunds)
            {
                // Only skipped rows without a Bexio credit invoice are queued again.
                if (refund.Status != BexioRefundStatus.Skipped || refund.CreditInvoiceId > 0)
                {
                    continue;
                }

                // Attempts are zeroed, so the row gets its full retry budget again.
                refund.Status = BexioRefundStatus.Pending;
                refund.Attempts = 0;
                refund.NextAttemptOnUtc = null;
                await _bexioOrderSyncService.UpdateRefundAsync(refund);
            }
        }

        /// <summary>
        /// Returns (null, true) when a connection problem postponed the row, and (true, false) once
        /// the row is complete. This path never creates a credit invoice.
        /// </summary>
        protected virtual async Task<(bool? created, bool connectionPostpone)> CompleteKnownCreditInvoiceAsync(
            BexioRefundSync refund, BexioOrderSync record, Order order, BexioAccountingSettings settings,
            BexioConnection connection)
        {
            var details = new List<string>();
            var lookup = await _bexioHttpClient.GetInvoiceAsync(connection, refund.CreditInvoiceId);
            details.Add(lookup.FormatDetails());
            if (lookup.IsSuccess && lookup.Data != null)
            {
                var creditInvoice = lookup.Data;
                // A draft credit invoice is issued first. Success marks it Pending locally, and a
                // failure that is not a connection problem falls through and keeps the draft
                // status.
                if (creditInvoice.StatusId == (int)BexioInvoiceStatus.Draft)
                {
                    var issue = await _bexioHttpClient.IssueInvoiceAsync(connection, refund.CreditInvoiceId);
                    details.Add(issue.FormatDetails());
                    if (issue.IsSuccess)
                    {
                        creditInvoice.StatusId = (int)BexioInvoiceStatus.Pending;
                    }
                    else if (issue.IsConnectionProblem)
                    {
                        await PostponeRefundAsync(refund, settings, issue.Error, issue.RetryAtUtc);
                        return (null, true);
                    }
                }

                // The document number is cut to the allowed length before it is stored.
                refund.CreditInvoiceNumber = CommonHelper.EnsureMaximumLength(creditInvoice.DocumentNr, BexioAccountingDefaults.MaxNumberLength);
                refund.CreditInvoiceStatusId = creditInvoice.StatusId ?? refund.CreditInvoiceStatusId;
            }
            else if (lookup.IsConnectionProblem)
            {
                // If Bexio cannot be reached for the lookup, the row is postponed instead of
                // completed.
                await PostponeRefundAsync(refund, settings, lookup.Error, lookup.RetryAtUtc);
                return (null, true);
            }
            // Otherwise keep the synced state; never create a second invoice for a known Bexio ID.

            if (refund.RefundType == BexioRefundType.Void && record.Status != BexioSyncStatus.Voided)
            {
                // A completed void marks the invoice record Voided, so the order is not queued
                // again.
                record.Status = BexioSyncStatus.Voided;
                await _bexioOrderSyncService.UpdateAsync(record);
            }

            // The message shows the credit invoice number, or its id when no number is known. The
            // responses are joined with blank lines for the log.
            await CompleteRefundAsync(refund, order, settings, BexioRefundMethod.New,
                DescribeRefund(refund, order) + " is created in Bexio ("
                + (refund.CreditInvoiceNumber ?? refund.CreditInvoiceId.ToString()) + ").",
                string.Join(Environment.NewLine + Environment.NewLine, details),
                null);
            return (true, false);
        }
    }
}
