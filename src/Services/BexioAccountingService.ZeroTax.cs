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
            var set = await _settingService.LoadSettingAsync<BexioAccountingSettings>(storeScope);

            if (set.ZeroTaxId <= 0 && await IsConnectedAsync(set, storeScope))
            {
                var (taxes, _) = await GetSalesTaxesAsync(set, storeScope);
                var t = new BexioCompanyLists { Taxes = taxes }.FindZeroTax();

                if (t is not null)
                {
                    var id = await GetSettingStoreAsync(set, s => s.CompanyId, storeScope);

                    set.ZeroTaxId = t.Id;
                    await _settingService.SaveSettingAsync<BexioAccountingSettings, int>(set, s => s.ZeroTaxId, id, false);
                    await _settingService.ClearCacheAsync();

                    await _bexioLogService.LogAsync(set, storeScope, BexioLogType.Sync, BexioLogLevel.Information, $"Detected {t.ListText} sales tax with ID: {t.Id}.");
                }
            }
        }

        #endregion
    }
}
