/*
 * Sends a single refund to bexio on demand, and resolves an invoice upload whose outcome was left
 * uncertain. The refund path checks the record, settings and license, then re-checks the record
 * under the per-store lock and calls SendRefundAsync from a manual source. The resolver searches
 * bexio for an invoice carrying the stored uncertain reference. It then links that invoice,
 * postpones, fails or skips the record depending on the search result.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public partial class BexioAccountingService
{
    /// <summary>
    /// Sends one refund right away. The store's upload lock is waited for up to
    /// the manual-run timeout; a busy store is reported instead of sent.
    /// </summary>
    public async Task<(BexioRefundSync Record, string Message)> SendRefundManuallyAsync(int refundId)
    {
        var record = await _bexioOrderSyncService.GetRefundByIdAsync(refundId);
        if (record == null)
            return (null, BexioAccountingDefaults.Localize.GetRecordNotFound);

        // A refund already Created in bexio is not sent again.
        if (record.Status == BexioRefundStatus.Created)
            return (record, BexioAccountingDefaults.Localize.GetAlreadyUploaded);

        var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(record.StoreId);
        if (!await IsEnabledAndConfiguredAsync(settings, record.StoreId))
            return (record, BexioAccountingDefaults.Localize.GetPluginNotConfigured);

        var license = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(license))
            return (record, license);

        var storeLock = GetStoreLock(record.StoreId);
        if (!await storeLock.WaitAsync(BexioAccountingDefaults.ManualRunWait))
            return (record, BexioAccountingDefaults.Localize.GetUploadInProgress);

        try
        {
            // The refund is read again under the lock, since another run may have sent it during
            // the wait.
            record = await _bexioOrderSyncService.GetRefundByIdAsync(refundId);
            if (record == null)
                return (null, BexioAccountingDefaults.Localize.GetRecordNotFound);
            if (record.Status == BexioRefundStatus.Created)
                return (record, BexioAccountingDefaults.Localize.GetAlreadyUploaded);

            // Failed refunds keep their attempt count, while every other status restarts from zero
            // before being set to Pending.
            if (record.Status != BexioRefundStatus.Failed)
                record.Attempts = 0;
            record.Status = BexioRefundStatus.Pending;

            var connection = await CreateConnectionAsync(settings, record.StoreId);
            var (sent, _) = await SendRefundAsync(record, settings, connection, UploadSource.Manual);
            // A null or false send result reports the record's last error, or a generic not-sent
            // message when there is none.
            return (record, sent.GetValueOrDefault() ? null : record.LastError ?? BexioAccountingDefaults.Localize.GetRefundNotSent);
        }
        finally
        {
            storeLock.Release();
        }
    }

    /// <summary>
    /// Resolves an upload whose outcome was uncertain: links the Bexio invoice
    /// found for the order's reference, otherwise clears the uncertainty marker
    /// and skips the record.
    /// </summary>
    private async Task<BexioUploadResult> ProcessInvoiceAsync(BexioOrderSync record, BexioAccountingSettings settings,
        Order order, string blocker, BexioConnection connection, BexioInvoiceDraft draft)
    {
        // The contact comes from the record, else from the single-contact setting when that mode
        // is on, else 0, which forces a skip below.
        var contactId = record.ContactId > 0 ? record.ContactId : (settings.ContactMode == ContactMode.SingleContact ? settings.SingleContactId : 0);

        if (contactId <= 0 || string.IsNullOrWhiteSpace(record.UncertainReference))
        {
            return await SkipRecordAsync(record, order, settings, blocker
                + BexioAccountingDefaults.Localize.GetNoContact);
        }

        // The match total is the draft's expected total, or the order total rounded to two places,
        // e.g. 123.456 becomes 123.46. The search start falls back to now, and invoice IDs already
        // owned by other orders are excluded.
        var lookup = await FindInvoiceByReferenceAsync(connection, contactId, draft?.ExpectedTotal ?? Math.Round(order.OrderTotal, 2),
                record.UncertainReference, record.UncertainSinceUtc ?? DateTime.UtcNow,
                existingIds => ExcludeOwnedByOtherOrdersAsync(existingIds, record.OrderId));
        // A stop signal postpones the record to the suggested retry time instead of failing it.
        if (lookup.StopRun)
            return await PostponeAsync(record, order, settings, lookup.Error, lookup.RetryAtUtc);

        if (!string.IsNullOrEmpty(lookup.Error))
            return await FailUploadAsync(record, order, settings, $"{BexioAccountingDefaults.Localize.OrderUploadFailed}{order.CustomOrderNumber}{BexioAccountingDefaults.Localize.OrderUploadFailedDue}{lookup.Error}", lookup.Details, BexioLogType.OrderUpload, true, null);

        if (lookup.MatchId > 0)
        {
            // Without a draft, a minimal one holding only the expected total is passed to the
            // linking step.
            return await LinkUploadedAsync(record, order, settings, connection, lookup.MatchId,
                draft ?? new BexioInvoiceDraft { ExpectedTotal = Math.Round(order.OrderTotal, 2) },
                null, true);
        }

        // No match was found, so the uncertainty markers are cleared before the record is skipped
        // with the original blocker text.
        record.UncertainReference = null;
        record.UncertainSinceUtc = null;
        return await SkipRecordAsync(record, order, settings, blocker);
    }
}
