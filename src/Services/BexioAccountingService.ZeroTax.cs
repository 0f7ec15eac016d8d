using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services
{
    /// <summary>
    /// Provides default implementations of the operations used for bexio integration.
    /// </summary>
    public partial class BexioAccountingService : IBexioAccountingService
    {
        #region Lifecycle

        /// <summary>
        /// Detects the zero sales tax of the connected company and stores its ID in the settings when none is set yet.
        /// </summary>
        /// <param name="storeScope">Store scope of the settings.</param>
        /// <returns>A task that completes when the detection finishes.</returns>
        public async Task SuggestZeroTaxAsync(int storeScope)
        {
            var settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(storeScope);

            if (settings.ZeroTaxId <= 0 && await IsConnectedAsync(settings, storeScope))
            {
                var (taxes, _) = await GetSalesTaxesAsync(settings, storeScope);
                var zeroTax = new BexioCompanyLists { Taxes = taxes }.FindZeroTax();

                if (zeroTax is not null)
                {
                    var companyStoreId = await GetSettingStoreAsync(settings, s => s.CompanyId, storeScope);

                    settings.ZeroTaxId = zeroTax.Id;
                    await _settingService.SaveSettingAsync(settings, s => s.ZeroTaxId, companyStoreId, false);
                    await _settingService.ClearCacheAsync();

                    await _bexioLogService.LogAsync(settings, storeScope, BexioLogType.Sync, BexioLogLevel.Information, $"Detected {zeroTax.ListText} sales tax with ID: {zeroTax.Id}.");
                }
            }
        }

        #endregion
    }
}
