/*
 * Connects a store scope to Bexio and reads the Bexio lists that the settings use, as part of
 * BexioAccountingService. CompleteAuthorizationAsync turns an OAuth code into tokens and stores
 * the refresh token. It then checks the tokens by reading the current user and the first valid
 * company profile, and saves that profile. TestConnectionAsync runs the same user-and-company
 * check with the credentials already stored. Both clear the cache when the connected company may
 * have changed, and both log success or failure. The list getters go through GetCachedListAsync
 * with one cache key per list and return the list with an error message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Infrastructure.Cache;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using Nop.Core.Caching;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services
{
    public partial class BexioAccountingService : IBexioAccountingService
    {
        public virtual async Task<(bool Success, string Message)> CompleteAuthorizationAsync(int storeScope, Store store, string code)
        {
            BexioAccountingSettings settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(storeScope);
            (BexioTokenResponse token, string error) = await _bexioHttpClient.ExchangeCodeAsync(settings.ClientId, settings.ClientSecret, code, GetRedirectUri(store));
            // A failed exchange returns (false, error) before any token, cache entry or setting is
            // touched.
            if (token == null)
            {
                await _bexioLogService.LogAsync(settings, storeScope, BexioLogType.Connection, BexioLogLevel.Error, $"Bexio OAuth failed: {error}");
                return (false, error);
            }

            // Drops remembered access tokens and cached lists before switching, so nothing from an
            // earlier connection is reused with the new tokens.
            BexioHttpClient.ClearAccessTokens();
            await ClearCacheAsync();
            // Set on the loaded object so CreateConnectionAsync below builds the connection in
            // OAuth mode.
            settings.ConnectionMode = ConnectionMode.OAuth;
            await _bexioStateService.SetValueAsync(BexioAccountingDefaults.RefreshTokenStateName, token.RefreshToken.Trim(), storeScope);
            BexioConnection connection = await CreateConnectionAsync(settings, storeScope);
            // Keeps the access token from the exchange for this connection, for the user and
            // profile calls that follow.
            BexioHttpClient.RememberAccessToken(connection, token);
            BexioResponse<BexioUser> userResponse = await _bexioHttpClient.GetCurrentUserAsync(connection);
            BexioResponse<List<BexioCompanyProfile>> profilesResponse = await _bexioHttpClient.GetCompanyProfilesAsync(connection);
            // The first profile with a positive id counts as the company. A null list, or one with
            // no valid entry, gives null.
            BexioCompanyProfile company = profilesResponse.Data?.FirstOrDefault(item => item != null && item.Id > 0);
            if (!userResponse.IsSuccess || userResponse.Data == null || !profilesResponse.IsSuccess || company == null)
            {
                // The user error is reported first, then the profile error. When both calls
                // succeed but no user or company came back, the fixed text is used; e.g. an empty
                // profile list yields "The OAuth token did not return a bexio company."
                string details = !userResponse.IsSuccess ? userResponse.Error : !profilesResponse.IsSuccess ? profilesResponse.Error : "The OAuth token did not return a bexio company.";
                await _bexioLogService.LogAsync(settings, storeScope, BexioLogType.Connection, BexioLogLevel.Error, "Bexio OAuth profile data failed: " + details, string.Join(Environment.NewLine + Environment.NewLine, [userResponse.FormatDetails(), profilesResponse.FormatDetails()]));
                return (false, details);
            }

            // With ownConnection true, the profile is saved under storeScope itself, not under the
            // store that holds the credentials.
            await SaveProfileAsync(storeScope, company, userResponse.Data, true);
            // Cleared a second time after the company fields are written, and before
            // SuggestZeroTaxAsync runs.
            await ClearCacheAsync();
            await SuggestZeroTaxAsync(storeScope);
            // Reads "Company · VAT number · user", with "no VAT number" when the company has none.
            // It serves as both the log text and the returned message.
            string description = $"{company.Name} · {(string.IsNullOrWhiteSpace(company.MwstNr) ? "no VAT number" : company.MwstNr)} · {userResponse.Data.DisplayName}";
            await _bexioLogService.LogAsync(settings, storeScope, BexioLogType.Connection, BexioLogLevel.Success, "Connected to bexio through OAuth 2.0: " + description + ". Scopes: " + token.Scope);
            return (true, description);
        }

        /// <summary>
        /// Returns the profile and user with a null message on success, or two nulls and the error.
        /// When no credentials are found nothing is sent to Bexio, and the message depends on the
        /// connection mode.
        /// </summary>
        public virtual async Task<(BexioCompanyProfile Profile, BexioUser User, string Message)> TestConnectionAsync(int storeScope)
        {
            BexioAccountingSettings settings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(storeScope);
            if (!await HasCredentialsAsync(settings, storeScope))
                return (null, null, settings.ConnectionMode == ConnectionMode.OAuth ? "Connect bexio before testing the connection." : "Enter the bexio token or connect through OAuth before testing the connection.");

            BexioConnection connection = await CreateConnectionAsync(settings, storeScope);
            BexioResponse<BexioUser> userResponse = await _bexioHttpClient.GetCurrentUserAsync(connection);
            // A successful response without a user, or with a user id of 0 or less, is also a
            // failure.
            if (!userResponse.IsSuccess || userResponse.Data == null || userResponse.Data.Id <= 0)
            {
                string error = userResponse.IsSuccess ? "The bexio user response did not contain a valid user." : userResponse.Error;
                await _bexioLogService.LogAsync(settings, storeScope, BexioLogType.Connection, BexioLogLevel.Error, "Bexio connection test failed: " + error, userResponse.FormatDetails());
                return (null, null, error);
            }

            BexioResponse<List<BexioCompanyProfile>> profileResponse = await _bexioHttpClient.GetCompanyProfilesAsync(connection);
            BexioCompanyProfile company = profileResponse.Data?.FirstOrDefault(item => item != null && item.Id > 0);
            if (!profileResponse.IsSuccess || company == null)
            {
                string error = profileResponse.IsSuccess ? "The bexio company profile response did not contain a valid company." : profileResponse.Error;
                await _bexioLogService.LogAsync(settings, storeScope, BexioLogType.Connection, BexioLogLevel.Error, "Bexio connection test failed: " + error, profileResponse.FormatDetails());
                return (null, null, error);
            }

            // The cache is cleared only when the connected company differs from the saved
            // CompanyId. A blank or null saved id never equals the positive company id, so the
            // first test always clears it.
            if (!string.Equals(company.Id.ToString(), settings.CompanyId?.Trim(), StringComparison.InvariantCultureIgnoreCase))
                await ClearCacheAsync();

            // With ownConnection false, the profile is saved under the store that holds the
            // credentials, as GetCredentialStoreAsync picks it.
            await SaveProfileAsync(storeScope, company, userResponse.Data, false);
            await SuggestZeroTaxAsync(storeScope);
            await _bexioLogService.LogAsync(settings, storeScope, BexioLogType.Connection, BexioLogLevel.Success, $"Connected to {company.Name} · {(string.IsNullOrWhiteSpace(company.MwstNr) ? "no VAT number" : company.MwstNr)} · {userResponse.Data.DisplayName} through {settings.ConnectionMode}.", string.Join(Environment.NewLine + Environment.NewLine, [userResponse.FormatDetails(), profileResponse.FormatDetails()]));
            return (company, userResponse.Data, null);
        }

        public virtual async Task<(IList<BexioTax> Taxes, string Message)> GetSalesTaxesAsync(BexioAccountingSettings settings, int storeId, DateTime? date = null)
        {
            // Without a date, today's date in Switzerland is used. The same date goes into the
            // request and, formatted, into the cache lookup.
            DateTime queryDate = date ?? BexioHttpClient.GetSwissToday();
            (IList<BexioTax> taxes, string error, _) = await GetCachedListAsync(
                settings,
                storeId,
                BexioCacheKeys.TaxesCacheKey,
                connection => _bexioHttpClient.GetSalesTaxesAsync(connection, queryDate),
                BexioHttpClient.FormatDate(queryDate));
            // Keeps taxes with no type or with type "sales" in any case; the error is passed
            // through unchanged.
            return (taxes.Where(tax => string.IsNullOrWhiteSpace(tax.Type) || string.Equals(tax.Type, "sales", StringComparison.InvariantCultureIgnoreCase)).ToList(), error);
        }

        public virtual async Task<string> GetCompanyCountryCodeAsync(BexioAccountingSettings settings, int storeId)
        {
            (IList<BexioCompanyProfile> profiles, string profileError, _) = await GetCachedListAsync(
                settings,
                storeId,
                BexioCacheKeys.CompanyProfileCacheKey,
                connection => _bexioHttpClient.GetCompanyProfilesAsync(connection));

            int? countryId = profiles.FirstOrDefault()?.CountryId;
            // A profile error, or a first profile without a country, gives null, and no country
            // list is read.
            if (!string.IsNullOrEmpty(profileError) || !countryId.HasValue)
                return null;

            (IList<BexioCountry> countries, _, _) = await GetCountriesAsync(settings, storeId);
            // Errors from the country list are discarded. No matching country or no ISO code gives
            // null; otherwise the trimmed two-letter code is returned.
            return countries.FirstOrDefault(country => country.Id == countryId.Value)?.Iso2?.Trim();
        }

        /// <summary>
        /// Accounts, bank accounts and currencies follow one pattern: the cached list and its error
        /// message, returned as they are.
        /// </summary>
        public virtual async Task<(IList<BexioAccount> Accounts, string Message)> GetAccountsAsync(BexioAccountingSettings settings, int storeId)
        {
            (IList<BexioAccount> accounts, string error, _) = await GetCachedListAsync(
                settings,
                storeId,
                BexioCacheKeys.AccountsCacheKey,
                connection => _bexioHttpClient.GetAccountsAsync(connection));
            return (accounts, error);
        }

        public virtual async Task<(IList<BexioBankAccount> BankAccounts, string Message)> GetBankAccountsAsync(BexioAccountingSettings settings, int storeId)
        {
            (IList<BexioBankAccount> bankAccounts, string error, _) = await GetCachedListAsync(
                settings,
                storeId,
                BexioCacheKeys.BankAccountsCacheKey,
                connection => _bexioHttpClient.GetBankAccountsAsync(connection));
            return (bankAccounts, error);
        }

        public virtual async Task<(IList<BexioCurrency> Currencies, string Message)> GetCurrenciesAsync(BexioAccountingSettings settings, int storeId)
        {
            (IList<BexioCurrency> currencies, string error, _) = await GetCachedListAsync(
                settings,
                storeId,
                BexioCacheKeys.CurrenciesCacheKey,
                connection => _bexioHttpClient.GetCurrenciesAsync(connection));
            return (currencies, error);
        }
    }
}
