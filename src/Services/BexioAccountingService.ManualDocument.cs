/*
 * Resends the document of an invoice that was already uploaded to bexio, on demand for one order.
 * Record state, store settings and the license are checked first. Then the per-store lock is taken
 * with a bounded wait, the sync record is read again and SendDocumentAsync runs in manual mode.
 * The result pairs the record with an error message, which is null on success.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services
{
    public partial class BexioAccountingService : IBexioAccountingService
    {
        public async Task<(BexioOrderSync?, string?)> SendDocumentManuallyAsync(int orderId)
        {
            var record = await _bexioOrderSyncService.GetByOrderIdAsync(orderId);
            if (record == null || record.Status != BexioSyncStatus.Uploaded || record.InvoiceId <= 0)
                return (record, "Nothing to resend — the order has not been uploaded to bexio yet.");

            // Invoices whose stored status is Draft, Cancelled or MarkedForDeletion are refused
            // before any settings or lock work.
            if (record.InvoiceStatusId == (int)BexioInvoiceStatus.Draft || record.InvoiceStatusId == (int)BexioInvoiceStatus.Cancelled || record.InvoiceStatusId == (int)BexioInvoiceStatus.MarkedForDeletion)
                return (record, "bexio already has a status for this invoice (" + DescribeInvoiceStatus(record.InvoiceStatusId) + ") — it cannot be resent.");

            var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(record.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, record.StoreId))
                return (record, "bexio accounting is not enabled or not configured.");

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (record, licenseError);

            var storeLock = GetStoreLock(record.StoreId);
            // A store that stays busy longer than ManualRunWait is reported instead of waited on.
            if (!await storeLock.WaitAsync(BexioAccountingDefaults.ManualRunWait))
                return (record, "Another bexio accounting operation is still running for this store.");

            try
            {
                // The record is read again under the lock, because another operation may have
                // changed it while this call waited.
                record = await _bexioOrderSyncService.GetByOrderIdAsync(orderId);
                if (record == null || record.Status != BexioSyncStatus.Uploaded || record.InvoiceId <= 0)
                    return (record, "Nothing to resend — the order has not been uploaded to bexio yet.");

                var connection = await CreateConnectionAsync(settings, record.StoreId);
                var (success, _, error) = await SendDocumentAsync(record, null, settings, connection, true);

                string? message;
                // A success that still returns an error text is reported as that error, and a
                // failure without text gets a fallback message.
                if (!success || !string.IsNullOrEmpty(error))
                    message = error ?? "Nothing was sent.";
                else
                    message = null;

                return (record, message);
            }
            finally
            {
                // Released in finally, so every return and any exception frees the store for other
                // runs.
                storeLock.Release();
            }
        }
    }
}
