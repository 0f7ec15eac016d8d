/*
 * Collects the setup warnings shown on the settings page and provides the store-scope and licence
 * helpers used by the controller. PrepareSetupWarningsAsync checks token expiry first. Only when
 * connected does it then check the sales account, the primary currency against Bexio's currencies,
 * the standard sales tax, invoice issuing and contact mode, and warnings appear in that order.
 * Each warning is looked up through the localization service with its English sentence as the
 * resource key, then formatted with its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.BexioAccounting.Controllers;

public partial class BexioAccountingSettingsController : BaseAdminController
{
    private async Task<IList<string>> PrepareSetupWarningsAsync(
        BexioAccountingSettings settings,
        bool isConnected,
        int storeScope,
        IList<BexioTax> taxes)
    {
        var warnings = new List<string>();

        var tokenExpiresOnUtc = BexioConnection.GetTokenExpiresOnUtc(settings);
        // The expiry check applies only to personal access tokens with a known expiry date. Any
        // date up to TokenWarningDays from now triggers it, including a token that has already
        // expired.
        if (settings.ConnectionMode == ConnectionMode.PersonalAccessToken
            && tokenExpiresOnUtc.HasValue
            && tokenExpiresOnUtc.Value <= DateTime.UtcNow.AddDays(BexioAccountingDefaults.TokenWarningDays))
        {
            await AddWarningAsync(
                "Bexio token expires on {0} UTC.",
                [tokenExpiresOnUtc.Value.ToString("yyyy-MM-dd HH:mm")]);
        }

        if (isConnected)
        {
            if (settings.SalesAccountId <= 0)
                await AddWarningAsync("Sales account configuration is required for shipment export.");

            // The currency checks run only when the primary store currency exists and Bexio
            // returned at least one currency. The Bexio currency Name is matched against the
            // nopCommerce currency code, ignoring case.
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            var (currencies, _) = await _bexioAccountingService.GetCurrenciesAsync(settings, storeScope);
            if (primaryCurrency is not null && currencies.Any())
            {
                var mappedCurrency = currencies.FirstOrDefault(currency =>
                    string.Equals(currency.Name, primaryCurrency.CurrencyCode, StringComparison.InvariantCultureIgnoreCase));

                if (mappedCurrency is null)
                    await AddWarningAsync("Primary currency {0} is not available in Bexio.", [primaryCurrency.CurrencyCode]);
                else if (mappedCurrency.RoundFactor is > 0.01m && primaryCurrency.RoundingType == RoundingType.Rounding001)
                    await AddWarningAsync("Primary currency {0} uses quotation rounding {1} while the nopCommerce currency does not use rounding 0.00.",
                        [
                            primaryCurrency.CurrencyCode,
                            mappedCurrency.RoundFactor.Value.ToString("0.##")
                        ]);
            }

            var companyCountryCode = await _bexioAccountingService.GetCompanyCountryCodeAsync(settings, storeScope);
            // The tax warning needs all four conditions: the company country is unknown or
            // domestic, no standard tax is chosen in settings, the tax list is not empty, and the
            // list holds no sales tax at StandardRate.
            if ((string.IsNullOrEmpty(companyCountryCode)
                    || BexioAccountingDefaults.DomesticCountries.Contains(companyCountryCode, StringComparer.InvariantCultureIgnoreCase))
                && settings.StandardTaxId <= 0
                && taxes.Any()
                && new BexioCompanyLists { Taxes = taxes }.FindSalesTax(BexioAccountingDefaults.StandardRate) is null)
            {
                await AddWarningAsync("Bexio company country does not have a sales tax rate {0}%.",
                    [
                        BexioAccountingDefaults.StandardRate.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                    ]);
            }
            
            if (!settings.IssueInvoices)
                await AddWarningAsync("Invoice issuing is disabled. Only draft invoices will be created.");
            
            if (settings.ContactMode == ContactMode.SingleContact)
                await AddWarningAsync("Single Bexio contact mode is enabled. All customer invoices and offers go to one Bexio contact.");
        }

        return warnings;

        // This local helper adds to the warnings list of the enclosing call. The localized text is
        // used as the format string, so its placeholders must match the args passed.
        async Task AddWarningAsync(string resourceKey, params object[] args)
        {
            var text = await _localizationService.GetResourceAsync(resourceKey);
            warnings.Add(string.Format(text, args));
        }
    }

    private async Task<(int storeScope, Store store)> GetActiveStoreScopeAsync()
    {
        // Scope 0 means no single store is selected. In that case, or when the scoped store is not
        // found, the current store is used, while the returned scope keeps its original value.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        Store store = null;
        if (storeScope > 0)
            store = await _storeService.GetStoreByIdAsync(storeScope);
        store ??= await _storeContext.GetCurrentStoreAsync();

        return (storeScope, store);
    }

    private async Task AddLicenseWarningIfNeededAsync()
    {
        var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(message))
            _notificationService.ErrorNotification(message);
    }
}
