/*
 * Delivers Bexio invoices for orders and serves document PDFs. SendDocumentAsync uses the settings
 * to decide whether to attach the invoice PDF to an order note and/or email it, either through a
 * nop message template or through Bexio's own send. It fetches the PDF with GetDocumentPdfAsync
 * and records the outcome on the BexioOrderSync record. Connection problems postpone the record
 * with GetPostponeUntilUtc without counting an attempt, while other failures go through
 * FailDocumentAsync. The PDF getters check the sync record, the connection and the company before
 * fetching. The remaining helpers prune cached PDF files and map Bexio status ids to payment
 * statuses and labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;
using NopDownload = Nop.Core.Domain.Media.Download;
using NopOrder = Nop.Core.Domain.Orders.Order;
using NopShippingStatus = Nop.Core.Domain.Shipping.ShippingStatus;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services
{
    /// <summary>
    /// Bexio invoice sending service
    /// </summary>
    public partial class BexioAccountingService : IBexioAccountingService
    {
        #region Methods

        /// <summary>
        /// Sends Bexio's own document for an order
        /// </summary>
        protected virtual async Task<(bool Changed, bool Postponed, string Error)> SendDocumentAsync(
            BexioOrderSync record, NopOrder order, BexioAccountingSettings settings,
            BexioConnection connection, bool manual)
        {
            // Callers may pass a null order, in which case it is reloaded from the record's order
            // id.
            order ??= await _orderService.GetOrderByIdAsync(record.OrderId);
            // A missing or deleted order marks the document Skipped, so it is not retried.
            if (order == null || order.Deleted)
            {
                record.DocumentStatus = BexioDocumentStatus.Skipped;
                await _bexioOrderSyncService.UpdateAsync(record);
                return (false, false, "Order not found.");
            }
            // When IsOtherCompany reports that the record belongs to a different company than the
            // current connection, the invoice id is not used against this connection.
            if (IsOtherCompany(record.CompanyId, connection))
            {
                record.DocumentStatus = BexioDocumentStatus.Skipped;
                await _bexioOrderSyncService.UpdateAsync(record);
                return (false, false, $"Document {record.InvoiceNumber} is at another company.");
            }
            // A manual send still emails even when the mode is None. For example, manual = true
            // with None gives NopMessageTemplate, while automatic runs keep the configured mode.
            var emailMode = manual && settings.InvoiceEmailMode == InvoiceEmailMode.None
                ? InvoiceEmailMode.NopMessageTemplate
                : settings.InvoiceEmailMode;
            // OrderNoteId 0 means no invoice note has been added yet. Once a note exists, its
            // stored id stops a second note on later retries.
            var addNote = settings.AddInvoiceToOrderNotes && record.OrderNoteId == 0;
            // With nothing to email and no note to add, the status is reset to None and the method
            // reports no change.
            if (emailMode == InvoiceEmailMode.None && !addNote)
            {
                record.DocumentStatus = BexioDocumentStatus.None;
                await _bexioOrderSyncService.UpdateAsync(record);
                return (false, false, null);
            }
            var messages = new List<string>();
            var details = new List<string>();
            var language = await GetOrderDocumentLanguageAsync(order, settings);
            (byte[] Bytes, string FilePath, string FileName, string Error, bool Retryable, DateTime? RetryAtUtc) pdf = default;
            // Only the order note and the nop template need the PDF locally. Bexio's own send
            // attaches the PDF itself.
            if (addNote || emailMode == InvoiceEmailMode.NopMessageTemplate)
            {
                var file = GetPdfFileName(BexioDocumentTexts.Get(language, BexioDocumentTexts.Invoice), record.InvoiceNumber, record.OrderId);
                // Drafts bypass the local file, because a cached draft PDF could be stale. Other
                // documents are read from disk when already saved.
                pdf = await GetDocumentPdfAsync(connection, record.InvoiceId, file, record.InvoiceStatusId == (int)BexioInvoiceStatus.Draft);
                if (pdf.Bytes == null)
                {
                    // Retryable carries the connection-problem flag. The record is only given a
                    // later next attempt time, and the attempt count and status stay as they are.
                    if (pdf.Retryable)
                    {
                        record.NextAttemptOnUtc = GetPostponeUntilUtc(pdf.RetryAtUtc);
                        await _bexioOrderSyncService.UpdateAsync(record);
                        return (false, true, pdf.Error);
                    }
                    // Any other retrieval failure counts as a failed attempt through
                    // FailDocumentAsync.
                    await FailDocumentAsync(record, order, settings, $"Document PDF could not be retrieved: {pdf.Error}", null, true);
                    return (false, false, pdf.Error);
                }
            }
            if (addNote)
            {
                // The file name is stored without its extension because the extension is set
                // separately.
                var download = new NopDownload
                {
                    DownloadGuid = Guid.NewGuid(),
                    UseDownloadUrl = false,
                    DownloadUrl = string.Empty,
                    DownloadBinary = pdf.Bytes,
                    ContentType = MimeTypes.ApplicationPdf,
                    Filename = Path.GetFileNameWithoutExtension(pdf.FileName),
                    Extension = BexioApiDefaults.PdfExtension,
                    IsNew = true
                };
                await _downloadService.InsertDownloadAsync(download);
                // The note id is saved right away, so a later email failure and retry does not
                // attach the PDF a second time.
                record.OrderNoteId = await AddOrderNoteAsync(order.Id,
                    BexioDocumentTexts.Format(language, BexioDocumentTexts.InvoiceNote, record.InvoiceNumber),
                    true, download.Id);
                await _bexioOrderSyncService.UpdateAsync(record);
                messages.Add("PDF attached to order notes");
            }
            string emailError = null;
            var emailRetryable = false;
            if (emailMode == InvoiceEmailMode.NopMessageTemplate)
            {
                (emailError, emailRetryable) = await SendInvoiceReadyNotificationAsync(order, record, pdf.FilePath, pdf.FileName);
                if (string.IsNullOrEmpty(emailError))
                {
                    messages.Add("email queued");
                    // Marking as sent in Bexio happens at most once per record. A failure there is
                    // only logged as a warning and does not fail the document.
                    if (settings.MarkAsSentInBexio && !record.MarkedSentInBexio)
                    {
                        var markResult = await _bexioHttpClient.MarkInvoiceAsSentAsync(connection, record.InvoiceId);
                        details.Add(markResult.FormatDetails());
                        if (markResult.IsSuccess)
                            record.MarkedSentInBexio = true;
                        else
                            await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.DocumentSending, BexioLogLevel.Warning,
                                $"Document {record.InvoiceNumber}, order #{order.CustomOrderNumber}, mark as sent failed: {markResult.Error}",
                                markResult.FormatDetails(), order.Id);
                    }
                }
            }
            else if (emailMode == InvoiceEmailMode.BexioSend)
            {
                // With this mode the customer email comes from the billing address, or else from
                // the customer account. An empty address fails without retry.
                var (sendError, sendRetryable, sendDetails, postpone, retryAtUtc) = await SendWithBexioAsync(record, order, settings, connection);
                details.Add(sendDetails);
                // On a connection problem the record is postponed. Changed is still true if the
                // order note was already added in this run.
                if (postpone)
                {
                    record.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);
                    await _bexioOrderSyncService.UpdateAsync(record);
                    return (messages.Any(), true, sendError);
                }
                emailError = sendError;
                emailRetryable = sendRetryable;
                if (string.IsNullOrEmpty(sendError))
                {
                    // The Bexio send request asks Bexio to mark the invoice open, so the record
                    // counts as marked sent.
                    record.MarkedSentInBexio = true;
                    messages.Add("sent via Bexio");
                }
            }
            // Only completed actions are reported. The log details join the non-empty API details
            // with blank lines between them.
            if (messages.Any())
            {
                record.DocumentSentOnUtc = DateTime.UtcNow;
                await _bexioLogService.LogAsync(settings, record.StoreId, BexioLogType.DocumentSending, BexioLogLevel.Information,
                    $"Document {record.InvoiceNumber}, order #{order.CustomOrderNumber}, {string.Join(", ", messages)}.",
                    string.Join(Environment.NewLine + Environment.NewLine, details.Where(text => !string.IsNullOrEmpty(text))),
                    order.Id);
                await AddOrderNoteAsync(order.Id, $"Document {record.InvoiceNumber}, {string.Join(", ", messages)}.", false);
            }
            // An email error counts as a failed attempt. Validation errors from Bexio's send are
            // passed as not retryable.
            if (!string.IsNullOrEmpty(emailError))
            {
                await FailDocumentAsync(record, order, settings, $"Document sending failed: {emailError}",
                    string.Join(Environment.NewLine + Environment.NewLine, details.Where(text => !string.IsNullOrEmpty(text))),
                    emailRetryable);
                return (messages.Any(), false, emailError);
            }
            // Full success clears the retry bookkeeping, so a later resend starts from zero
            // attempts.
            record.DocumentStatus = BexioDocumentStatus.Sent;
            record.Attempts = 0;
            record.NextAttemptOnUtc = null;
            await _bexioOrderSyncService.UpdateAsync(record);
            return (messages.Any(), false, null);
        }

        /// <summary>
        /// Gets the Bexio document PDF for an order
        /// </summary>
        public virtual async Task<(byte[] Stream, string FileName, string Message)> GetInvoicePdfAsync(int orderId)
        {
            var record = await _bexioOrderSyncService.GetByOrderIdAsync(orderId);
            // Records without an invoice id, or whose invoice is marked for deletion, have no PDF
            // to serve.
            if (record == null || record.InvoiceId <= 0 || record.InvoiceStatusId == (int)BexioInvoiceStatus.MarkedForDeletion)
                return (null, null, "The order does not have a document.");
            var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(record.StoreId);
            if (!await IsConnectedAsync(settings, record.StoreId))
                return (null, null, "Bexio is not connected.");
            var connection = await CreateConnectionAsync(settings, record.StoreId);
            if (IsOtherCompany(record.CompanyId, connection))
                return (null, null, $"Document {record.InvoiceNumber} is at another company.");
            var order = await _orderService.GetOrderByIdAsync(orderId);
            // A deleted or missing order still gets a name, because GetOrderDocumentLanguageAsync
            // falls back to English for null.
            var language = await GetOrderDocumentLanguageAsync(order, settings);
            var file = GetPdfFileName(BexioDocumentTexts.Get(language, BexioDocumentTexts.Invoice), record.InvoiceNumber, record.OrderId);
            // Draft invoices are fetched fresh from Bexio each time. Other invoices may come from
            // the local PDF file.
            var (bytes, _, fileName, error, _, _) = await GetDocumentPdfAsync(connection, record.InvoiceId, file,
                record.InvoiceStatusId == (int)BexioInvoiceStatus.Draft);
            return (bytes, fileName, error);
        }

        /// <summary>
        /// Gets the Bexio credit invoice PDF of a returned order
        /// </summary>
        public virtual async Task<(byte[] Stream, string FileName, string Message)> GetCreditInvoicePdfAsync(int refundId)
        {
            var refund = await _bexioOrderSyncService.GetRefundByIdAsync(refundId);
            // Credit invoices follow the same checks as invoices, but use the refund's own store,
            // company and status.
            if (refund == null || refund.CreditInvoiceId <= 0 || refund.CreditInvoiceStatusId == (int)BexioInvoiceStatus.MarkedForDeletion)
                return (null, null, "The refund does not have a credit invoice.");
            var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(refund.StoreId);
            if (!await IsConnectedAsync(settings, refund.StoreId))
                return (null, null, "Bexio is not connected.");
            var connection = await CreateConnectionAsync(settings, refund.StoreId);
            if (IsOtherCompany(refund.CompanyId, connection))
                return (null, null, $"Credit invoice {refund.CreditInvoiceNumber} is at another company.");
            var order = await _orderService.GetOrderByIdAsync(refund.OrderId);
            var language = await GetOrderDocumentLanguageAsync(order, settings);
            var file = GetPdfFileName(BexioDocumentTexts.Get(language, BexioDocumentTexts.CreditNote), refund.CreditInvoiceNumber, refund.OrderId);
            // The credit note text from the order language is used as the file name prefix, with
            // the credit invoice number or the order id after it.
            var (bytes, _, fileName, error, _, _) = await GetDocumentPdfAsync(connection, refund.CreditInvoiceId, file,
                refund.CreditInvoiceStatusId == (int)BexioInvoiceStatus.Draft);
            return (bytes, fileName, error);
        }

        /// <summary>
        /// Deletes the document PDF files older than 30 days
        /// </summary>
        public virtual void DeleteOldDocumentFiles()
        {
            var directoryPath = _fileProvider.MapPath(BexioAccountingDefaults.DocumentsFolder);
            if (!_fileProvider.DirectoryExists(directoryPath))
                return;
            // Files are judged by last write time, for example a retention of 30 days. Deleted
            // non-draft PDFs are downloaded again the next time they are needed.
            var threshold = DateTime.UtcNow.AddDays(-BexioAccountingDefaults.DocumentFilesRetentionDays);
            // The true argument makes the search recursive, so PDFs in subfolders are pruned too.
            foreach (var filePath in _fileProvider.GetFiles(directoryPath, "*.pdf", true))
                if (_fileProvider.GetLastWriteTimeUtc(filePath) < threshold)
                    _fileProvider.DeleteFile(filePath);
        }

        /// <summary>
        /// Gets the order number for the document name and message
        /// </summary>
        protected static string GetOrderNumber(NopOrder order, BexioOrderSync record)
            => order?.CustomOrderNumber ?? $"#{record?.OrderId}";

        /// <summary>
        /// Gets when a postponed order should be synced again
        /// </summary>
        protected static DateTime GetPostponeUntilUtc(DateTime? retryAtUtc)
        {
            // A future retry time given by Bexio is honoured plus one minute of margin. For
            // example, at 10:00 a retry at 10:05 gives 10:06, while a null or past value gives
            // 10:30.
            return retryAtUtc is { } date && date > DateTime.UtcNow
                ? date.AddMinutes(1)
                : DateTime.UtcNow.AddMinutes(30);
        }

        /// <summary>
        /// Gets whether the order is shipped or delivered
        /// </summary>
        protected static bool IsShipped(NopOrder order)
            => order.ShippingStatus is NopShippingStatus.Shipped or NopShippingStatus.Delivered;

        /// <summary>
        /// Gets the payment status presented in Nop
        /// </summary>
        public static BexioPaymentStatus ToPaymentStatus(int statusId) => statusId switch
        {
            (int)BexioInvoiceStatus.Draft => BexioPaymentStatus.Draft,
            (int)BexioInvoiceStatus.Open or (int)BexioInvoiceStatus.Pending => BexioPaymentStatus.Open,
            (int)BexioInvoiceStatus.Partial => BexioPaymentStatus.Partial,
            (int)BexioInvoiceStatus.Paid => BexioPaymentStatus.Paid,
            (int)BexioInvoiceStatus.Cancelled => BexioPaymentStatus.Cancelled,
            _ => BexioPaymentStatus.None
        };

        /// <summary>
        /// Describes a Bexio document status
        /// </summary>
        public static string DescribeInvoiceStatus(int statusId) => statusId switch
        {
            (int)BexioInvoiceStatus.MarkedForDeletion => "Marked for deletion",
            0 => "None",
            (int)BexioInvoiceStatus.Draft => "Draft",
            (int)BexioInvoiceStatus.Pending => "Pending",
            (int)BexioInvoiceStatus.Open => "Open",
            (int)BexioInvoiceStatus.Paid => "Paid",
            (int)BexioInvoiceStatus.Partial => "Payment received",
            (int)BexioInvoiceStatus.Cancelled => "Cancelled",
            _ => statusId.ToString(CultureInfo.InvariantCulture)
        };

        #endregion
    }
}
