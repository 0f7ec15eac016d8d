/*
 * Uploads one order to bexio on demand and, when the invoice goes up and the order is paid,
 * registers its payment in the same run. Order, settings and license are checked without holding
 * any lock. The order's sync record is then fetched or created, and ExportRecordAsync performs the
 * upload. Problems found before a record exists come back as an error result with a null record.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services
{
    /// <summary>
    /// Exports orders to Bexio. Failures are returned as an error result.
    /// </summary>
    public partial class BexioAccountingService : IBexioAccountingService
    {
        public async Task<(BexioOrderSync Record, BexioUploadResult Result)> ExportOrderManuallyAsync(int orderId)
        {
            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null || order.Deleted)
                return (null, ErrorResult($"Order #{orderId} not found."));

            var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(order.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
                return (null, ErrorResult("The Bexio plugin is disabled or not configured."));

            var licenseInfo = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseInfo))
                return (null, ErrorResult(licenseInfo));

            // The queue update and the Bexio upload run under the per-store lock with a bounded
            // wait; the order is re-read once the lock is held.
            var storeLock = GetStoreLock(order.StoreId);
            if (!await storeLock.WaitAsync(BexioAccountingDefaults.ManualRunWait))
                return (null, ErrorResult("Another Bexio upload for this store is still running — try again shortly."));
            try
            {
                order = await _orderService.GetOrderByIdAsync(orderId);
                if (order == null || order.Deleted)
                    return (null, ErrorResult($"Order #{orderId} not found."));

                // Fetches the order's sync record, creating one with Pending status and a Manual
                // source when none exists.
                var record = await _bexioOrderSyncService.GetOrCreateAsync(order, BexioSyncStatus.Pending, UploadSource.Manual);
                // An invoice that is already uploaded is returned as the existing result instead
                // of being uploaded a second time.
                if (record.Status == BexioSyncStatus.Uploaded && record.InvoiceId > 0)
                    return (record, GetExistingResult(record));
                // A voided invoice ends the run with an error and the record is left as it is.
                if (record.Status == BexioSyncStatus.Voided && record.InvoiceId > 0)
                    return (record, ErrorResult($"Invoice {record.InvoiceNumber} was voided in Bexio after the order was uploaded for order #{order.CustomOrderNumber} — process cancelled."));

                // A manual run retries with a fresh attempt count.
                if (record.Status is BexioSyncStatus.Abandoned or BexioSyncStatus.Skipped)
                    record.Attempts = 0;
                // Every other status, including Failed, is forced back to Pending, and only
                // Abandoned and Skipped also lose their attempt count.
                record.Status = BexioSyncStatus.Pending;

                var connection = await CreateConnectionAsync(settings, order.StoreId);
                var result = await ExportRecordAsync(record, order, settings, UploadSource.Manual, connection: connection);

                // Payment is tried only after a successful upload, with payments enabled, no
                // payment ID yet, a paid order and an Open or Partial payment status.
                if (result.Outcome == BexioUploadResult.UploadOutcome.Uploaded && settings.CreatePayments
                    && record.PaymentId == 0 && BexioInvoiceBuilder.IsPaid(order)
                    && record.PaymentStatus is BexioPaymentStatus.Open or BexioPaymentStatus.Partial)
                {
                    // A failed payment is surfaced as a warning and does not fail the upload.
                    var paymentError = (await CreatePaymentAsync(record, order, settings, connection: connection)).Error;
                    if (!string.IsNullOrEmpty(paymentError))
                        result.Warnings = string.Join(Environment.NewLine, new[] { result.Warnings, paymentError }
                            .Where(text => !string.IsNullOrEmpty(text)));
                }

                return (record, result);
            }
            finally
            {
                // Released in finally, so every return path and any exception frees the store
                // lock.
                storeLock.Release();
            }
        }
    }
}
