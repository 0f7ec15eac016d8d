/*
 * Registers one uploaded order's bexio payment on demand by calling CreatePaymentAsync in manual
 * mode. Manual mode ignores the CreatePayments setting and logs missing account configuration on
 * every run. The state checks run twice, once to fail fast without the lock and again under it.
 * Any outcome other than a registered payment becomes the returned message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services
{
    public partial class BexioAccountingService
    {
        #region Manual / async upload

        /// <summary>
        /// Runs the manual payment flow for an order that is already Uploaded and has an InvoiceId.
        /// Checks the plugin configuration and the license, then takes the store lock, re-reads the
        /// sync entry and creates the payment. Returns the sync entry and an error message (null on success).
        /// </summary>
        public virtual async Task<(BexioOrderSync Record, string Message)> CreatePaymentManuallyAsync(int orderId)
        {
            var entry = await _bexioOrderSyncService.GetByOrderIdAsync(orderId);
            // Checked before the settings are loaded, since the entry supplies the store ID they
            // are loaded for.
            if (entry == null || entry.Status != BexioSyncStatus.Uploaded || entry.InvoiceId <= 0)
                return (entry, "Order must be Uploaded and have an InvoiceId before running the Manual flow.");

            var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(entry.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, entry.StoreId))
                return (entry, "Plugin is not enabled or configured.");

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (entry, licenseError);

            var storeLock = GetStoreLock(entry.StoreId);
            // Waits at most ManualRunWait, and a store that stays busy longer gets a retry
            // message.
            if (!await storeLock.WaitAsync(BexioAccountingDefaults.ManualRunWait))
                return (entry, "Another upload for this store is in progress — please retry in a moment.");

            try
            {
                // This second check runs under the lock, because another run may have changed the
                // entry during the wait.
                entry = await _bexioOrderSyncService.GetByOrderIdAsync(orderId);
                if (entry == null || entry.Status != BexioSyncStatus.Uploaded || entry.InvoiceId <= 0)
                    return (entry, "Order must be Uploaded and have an InvoiceId before running the Manual flow.");

                var connection = await CreateConnectionAsync(settings, entry.StoreId);
                var (succeeded, _, paymentError) = await CreatePaymentAsync(entry, null, settings, connection, true);
                // Success is a nullable flag and only true clears the message, so a skipped run
                // also reports its reason, e.g. 'Payment already registered in Bexio.'. A failure
                // without text becomes 'Payment upload failed.'.
                var errorMessage = succeeded.GetValueOrDefault() ? null : (paymentError ?? "Payment upload failed.");

                return (entry, errorMessage);
            }
            finally
            {
                storeLock.Release();
            }
        }

        #endregion
    }
}
