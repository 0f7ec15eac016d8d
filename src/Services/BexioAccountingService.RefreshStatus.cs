using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

public partial class BexioAccountingService : IBexioAccountingService
{
    #region Fields

    private static readonly ConcurrentDictionary<int, SemaphoreSlim> StoreSyncGates = new();

    #endregion

    /// <summary>
    ///     Manually re-polls Bexio for the latest status of the order's linked invoice — the operator's "Refresh
    ///     status" action — and applies the same status-sync logic to it. When Bexio reports the invoice as not
    ///     found, it is marked as deleted.
    /// </summary>
    public virtual async Task<(BexioOrderSync Record, string Message)> RefreshStatusManuallyAsync(int orderId)
    {
        var record = await _bexioOrderSyncService.GetByOrderIdAsync(orderId);
        if (record == null || record.InvoiceId <= 0)
            return (record, "This order has no Bexio invoice to refresh yet.");

        var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(record.StoreId);
        if (!await IsConnectedAsync(settings, record.StoreId))
            return (record, "Bexio is not connected for this store — connect it on the configuration page first.");

        var connection = await CreateConnectionAsync(settings, record.StoreId);
        if (IsOtherCompany(record.CompanyId, connection))
            return (record, "This order's invoice belongs to another Bexio company (" + record.InvoiceNumber +
                            "); switch back to that company on the configuration page to refresh it.");

        var response = await _bexioHttpClient.GetInvoiceAsync(connection, record.InvoiceId);
        if (!response.IsSuccess || response.Data == null)
        {
            if (response.IsNotFound)
                await MarkInvoiceDeletedAsync(record, settings);

            return (record, response.Error ?? "The invoice could not be loaded from Bexio.");
        }

        await ApplyInvoiceStatusAsync(record, response.Data, settings, connection, true);

        // The refund credit notes carry a status of their own — refresh those too, so a
        // cancelled or paid credit note is mirrored onto the order alongside its invoice.
        foreach (var refund in await _bexioOrderSyncService.GetRefundsByOrderIdAsync(orderId))
        {
            if (refund.CreditInvoiceId <= 0 || IsOtherCompany(refund.CompanyId, connection))
                continue;

            var creditResponse = await _bexioHttpClient.GetInvoiceAsync(connection, refund.CreditInvoiceId);
            if (!creditResponse.IsSuccess || creditResponse.Data == null)
                continue;

            refund.CreditInvoiceStatusId = creditResponse.Data.StatusId ?? refund.CreditInvoiceStatusId;
            if (!string.IsNullOrWhiteSpace(creditResponse.Data.DocumentNr))
                refund.CreditInvoiceNumber = CommonHelper.EnsureMaximumLength(creditResponse.Data.DocumentNr, BexioAccountingDefaults.MaxNumberLength);

            await _bexioOrderSyncService.UpdateRefundAsync(refund);
        }

        return (record, null);
    }

    #region Helper methods

    /// <summary>An element-type conversion, for responses whose payload is carried but unused.</summary>
    internal static BexioResponse<object> Map<T>(BexioResponse<List<T>> response) => 
        response?.Convert<object>(null);

    #endregion

    public class ContactOutcome
    {
        public int ContactId { get; set; }
        public bool Created { get; set; }
        public bool Reused { get; set; }
        public string Error { get; set; }
        public string Details { get; set; }
        public bool StopRun { get; set; }
        public DateTime? RetryAtUtc { get; set; }
        public string CacheKey { get; set; }
    }

    protected class DocumentLookup
    {
        public int MatchId { get; set; }
        public string Error { get; set; }
        public string Details { get; set; }

        /// <summary>Bexio was unreachable — keep the recorded outcome and retry on a later run.</summary>
        public bool StopRun { get; set; }

        /// <summary>When a retry is worthwhile.</summary>
        public DateTime? RetryAtUtc { get; set; }

        public DocumentLookup Fail<TResult>(BexioResponse<TResult> response)
        {
            Error = response.Error;
            Details = response.FormatDetails();
            StopRun = response.IsConnectionProblem;
            RetryAtUtc = response.RetryAtUtc;
            return this;
        }

        /// <summary>
        ///     Several same-reference invoices (or credit notes) were found, one inside the grace window, but not all
        ///     candidates could be fetched; the error tells a later run to retry.
        /// </summary>
        public DocumentLookup Incomplete(DateTime uncertainSinceUtc)
        {
            Error = $"Same-reference documents were found (one inside the grace window since {uncertainSinceUtc:u}) " +
                    "but not all candidates could be fetched from Bexio; will retry next run.";
            return this;
        }
    }
}
