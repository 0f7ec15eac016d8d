/*
 * Turns BexioOrderSync and BexioRefundSync records into admin view models, localizing enum values
 * and converting UTC timestamps into the current user's time. Invoice fields and action flags are
 * derived from the ids and status ids on each record. Sending permission for a refund comes from
 * the caller through canSend.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Models;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Nop.Core.Domain.Orders;
using Nop.Services.Helpers;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.BexioAccounting.Factories;

/// <summary>
/// Builds the admin models of the order-sync grid and the order page block.
/// </summary>
public class BexioModelFactory
{
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly ILocalizationService _localizationService;

    public BexioModelFactory(IDateTimeHelper dateTimeHelper, ILocalizationService localizationService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
    }

    /// <summary>
    /// Null timestamps stay null, and any other value is converted from UTC to the user's time
    /// zone.
    /// </summary>
    private async Task<DateTime?> ToUserTimeAsync(DateTime? utc) =>
        utc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc) : null;

    /// <summary>
    /// Status text is produced only when an invoice id above zero exists, so a record without an
    /// invoice shows no status rather than a description of status 0.
    /// </summary>
    private static string DescribeStatus(int invoiceId, int statusId) =>
        invoiceId > 0 ? BexioAccountingService.DescribeInvoiceStatus(statusId) : null;

    /// <summary>
    /// The sync row of one order; the caller sets the permission flags, the log count and the refund list.
    /// </summary>
    public async Task<BexioOrderSyncModel> PrepareSyncModelAsync(BexioOrderSync record, Order order, string storeName, IList<BexioRefundSync> refunds)
    {
        // Each refund becomes one entry made of its localized type, its amount with two decimals
        // and its localized status, so an amount of 12.5 appears as 12.50 between the type and the
        // status. Entries are joined with commas, and a null list gives an empty summary.
        var summary = new List<string>();
        foreach (var refund in refunds ?? [])
            summary.Add($"{await _localizationService.GetLocalizedEnumAsync(refund.RefundType)} {refund.Amount:0.00}: {await _localizationService.GetLocalizedEnumAsync(refund.Status)}");

        // Without an order, the custom order number falls back to the order id. InvoiceTotal
        // appends the currency code and trims, so a null code gives just 12.50. The three known
        // MwstType constants pick their resource suffix, and any other value shows the Automatic
        // text. HasPdf needs an invoice that is not marked for deletion. CanSendDocument also
        // needs Uploaded status and an invoice that is not draft, cancelled or marked for
        // deletion. CanCreatePayment needs Uploaded status, an invoice and no payment id.
        return new BexioOrderSyncModel
        {
            Id = record.Id,
            OrderId = record.OrderId,
            CustomOrderNumber = order?.CustomOrderNumber ?? record.OrderId.ToString(),
            StoreName = storeName,
            StatusId = record.StatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(record.Status),
            PaymentStatusId = record.PaymentStatusId,
            PaymentStatus = await _localizationService.GetLocalizedEnumAsync(record.PaymentStatus),
            DocumentStatusId = record.DocumentStatusId,
            DocumentStatus = await _localizationService.GetLocalizedEnumAsync(record.DocumentStatus),
            InvoiceId = record.InvoiceId,
            InvoiceNumber = record.InvoiceNumber,
            InvoiceStatusId = record.InvoiceStatusId,
            InvoiceStatus = DescribeStatus(record.InvoiceId, record.InvoiceStatusId),
            InvoiceTotal = record.InvoiceId > 0 ? $"{record.InvoiceTotal:0.00} {record.CurrencyCode}".Trim() : null,
            MwstType = record.InvoiceId > 0 ? await _localizationService.GetResourceAsync("Plugins.MelveVo.BexioAccounting.Fields.MwstType." +
                (record.MwstTypeId switch { BexioAccountingDefaults.MwstTypeIncluding => "None", BexioAccountingDefaults.MwstTypeExcluding => "Nu", BexioAccountingDefaults.MwstTypeExempt => "Ui", _ => "Automatic" })) : null,
            PaymentId = record.PaymentId,
            PaymentCreatedOn = await ToUserTimeAsync(record.PaymentCreatedOnUtc),
            LastSource = record.LastSourceId > 0 ? await _localizationService.GetLocalizedEnumAsync(record.LastSource) : null,
            Attempts = record.Attempts,
            LastError = record.LastError,
            NextAttemptOn = await ToUserTimeAsync(record.NextAttemptOnUtc),
            UploadedOn = await ToUserTimeAsync(record.UploadedOnUtc),
            PaidOn = await ToUserTimeAsync(record.PaidOnUtc),
            MarkedPaidOn = await ToUserTimeAsync(record.MarkedPaidOnUtc),
            DocumentSentOn = await ToUserTimeAsync(record.DocumentSentOnUtc),
            UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(record.UpdatedOnUtc, DateTimeKind.Utc),
            RefundsSummary = string.Join(", ", summary),
            OpenInBexioUrl = BexioAccountingDefaults.GetInvoiceUrl(record.InvoiceId),
            ContactUrl = BexioAccountingDefaults.GetContactUrl(record.ContactId),
            NetworkLink = record.NetworkLink,
            HasPdf = record.InvoiceId > 0 && record.InvoiceStatusId != (int)BexioInvoiceStatus.MarkedForDeletion,
            CanSendDocument = record.Status == BexioSyncStatus.Uploaded && record.InvoiceId > 0 &&
                record.InvoiceStatusId is not ((int)BexioInvoiceStatus.Draft or (int)BexioInvoiceStatus.Cancelled or (int)BexioInvoiceStatus.MarkedForDeletion),
            CanCreatePayment = record.Status == BexioSyncStatus.Uploaded && record.InvoiceId > 0 && record.PaymentId <= 0
        };
    }

    /// <summary>
    /// One refund of the order page block.
    /// </summary>
    public async Task<BexioRefundModel> PrepareRefundModelAsync(BexioRefundSync refund, bool canSend)
    {
        // CanSend combines the caller's permission with the refund not yet being in Created
        // status. HasPdf and the credit invoice status follow the same id and deletion rules as
        // the order invoice.
        return new BexioRefundModel
        {
            Id = refund.Id,
            RefundType = await _localizationService.GetLocalizedEnumAsync(refund.RefundType),
            StatusId = refund.StatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(refund.Status),
            RefundMethod = await _localizationService.GetLocalizedEnumAsync(refund.RefundMethod),
            Amount = refund.Amount.ToString("0.00"),
            CreditInvoiceNumber = refund.CreditInvoiceNumber,
            CreditInvoiceStatus = DescribeStatus(refund.CreditInvoiceId, refund.CreditInvoiceStatusId),
            CreditInvoiceUrl = BexioAccountingDefaults.GetInvoiceUrl(refund.CreditInvoiceId),
            HasPdf = refund.CreditInvoiceId > 0 && refund.CreditInvoiceStatusId != (int)BexioInvoiceStatus.MarkedForDeletion,
            Attempts = refund.Attempts,
            LastError = refund.LastError,
            NextAttemptOn = await ToUserTimeAsync(refund.NextAttemptOnUtc),
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(refund.CreatedOnUtc, DateTimeKind.Utc),
            CompletedOn = await ToUserTimeAsync(refund.CompletedOnUtc),
            CanSend = canSend && refund.Status != BexioRefundStatus.Created
        };
    }
}
