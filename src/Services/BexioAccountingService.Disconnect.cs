/*
 * Disconnects Bexio for one store scope: it loads the settings, works out whether the credentials
 * and company details are set at this scope, and revokes the OAuth refresh token when the scope
 * holds its own credentials. Scope 0 has its token values overwritten with empty values and its
 * profile reset. A specific store has its overrides deleted, so it falls back to the all-stores
 * values. Setting caches, the HTTP client's access tokens and the plugin cache keys are then
 * cleared, and the outcome is logged.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Represents the service used to handle Bexio accounting functionality
/// </summary>
public partial class BexioAccountingService : IBexioAccountingService
{
    #region Tokens and access

    /// <summary>
    /// Resets the access token and the connection details
    /// </summary>
    /// <param name="storeScope">Store scope to which this setting applies</param>
    /// <returns>
    /// The asynchronous task whose result contains the error (if any)
    /// </returns>
    public async Task<(bool Success, string Message)> DisconnectAsync(int storeScope)
    {
        var bexioSettings = await _settingService.LoadSettingAsync<BexioAccountingSettings>(storeScope);

        // The returned store id is compared with storeScope below to tell whether this store's
        // credentials are its own or inherited.
        var credentialStoreId = await GetCredentialStoreAsync(bexioSettings, storeScope);

        var companyStoreId = await GetSettingStoreAsync(bexioSettings, settings => settings.CompanyId, storeScope);

        // Only a specific store can stop here: if it holds neither credentials nor a company,
        // there is nothing to disconnect. Scope 0 always goes on.
        if (storeScope > 0 && credentialStoreId == 0 && companyStoreId == 0)
            return (false, "No credentials found");

        // Stays null on success. A revoke failure is stored here instead of aborting, so the local
        // cleanup below still runs.
        string error = null;

        //whether the credentials are set for this store scope rather than inherited from all stores
        var ownCredentials = storeScope == 0 || credentialStoreId == storeScope;

        //revoke the refresh token
        if (ownCredentials && bexioSettings.ConnectionMode == ConnectionMode.OAuth && await HasRefreshTokenAsync(storeScope))
        {
            try
            {
                // The refresh token is read through a connection built from the current settings,
                // so this must run before the stored token and state are cleared below.
                var refreshToken = BexioHttpClient.GetCurrentRefreshToken(
                    await CreateConnectionAsync(bexioSettings, storeScope));

                var errorString = await _bexioHttpClient.RevokeRefreshTokenAsync(bexioSettings.ClientId, bexioSettings.ClientSecret, refreshToken);

                if (!string.IsNullOrEmpty(errorString))
                    error = errorString;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
        }

        //clear the access token and the stored values
        if (storeScope == 0)
        {
            // The false argument skips the cache clearing on each save, and the cache is cleared
            // once after all writes instead.
            bexioSettings.AccessToken = string.Empty;
            bexioSettings.TokenSavedOnUtc = null;
            bexioSettings.TokenExpiresOnUtc = null;
            await _settingService.SaveSettingAsync(bexioSettings, settings => settings.AccessToken, storeScope, false);
            await _settingService.SaveSettingAsync(bexioSettings, settings => settings.TokenSavedOnUtc, storeScope, false);
            await _settingService.SaveSettingAsync(bexioSettings, settings => settings.TokenExpiresOnUtc, storeScope, false);

            await _bexioStateService.SetValueAsync(BexioAccountingDefaults.RefreshTokenStateName, string.Empty, 0);
            await SaveProfileAsync(0, null, null, true);
        }
        else
        {
            // Inherited all-stores credentials are left untouched, so other stores keep their
            // connection. Only credentials set at this store are removed.
            if (ownCredentials)
            {
                await _settingService.DeleteSettingAsync(bexioSettings, settings => settings.AccessToken, storeScope);
                await _settingService.DeleteSettingAsync(bexioSettings, settings => settings.TokenSavedOnUtc, storeScope);
                await _settingService.DeleteSettingAsync(bexioSettings, settings => settings.TokenExpiresOnUtc, storeScope);

                await _bexioStateService.DeleteValueAsync(BexioAccountingDefaults.RefreshTokenStateName, storeScope);
            }

            // Company and user details are deleted even when the credentials are inherited, so the
            // store falls back to the all-stores company.
            await _settingService.DeleteSettingAsync(bexioSettings, settings => settings.CompanyId, storeScope);
            await _settingService.DeleteSettingAsync(bexioSettings, settings => settings.CompanyName, storeScope);
            await _settingService.DeleteSettingAsync(bexioSettings, settings => settings.CompanyVatNumber, storeScope);
            await _settingService.DeleteSettingAsync(bexioSettings, settings => settings.UserId, storeScope);
            await _settingService.DeleteSettingAsync(bexioSettings, settings => settings.UserName, storeScope);
        }

        // Without these clears, cached settings, access tokens held by the client and cached Bexio
        // lists could still reflect the old connection.
        await _settingService.ClearCacheAsync();
        BexioHttpClient.ClearAccessTokens();
        await ClearCacheAsync();

        await _bexioLogService.LogAsync(bexioSettings, storeScope, BexioLogType.Connection, string.IsNullOrEmpty(error) ? BexioLogLevel.Information : BexioLogLevel.Error,
            $"{(storeScope == 0 ? "Update configuration settings" : "Update store configuration settings")}{(string.IsNullOrEmpty(error) ? string.Empty : $", error: {error}")}");

        // Success is true once the scope check has passed, even if revocation failed. The revoke
        // error, if any, travels in the message.
        return (true, error);
    }

    #endregion
}
