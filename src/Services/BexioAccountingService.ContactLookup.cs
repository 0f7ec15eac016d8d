/*
 * Reads one Bexio contact by id, and picks the store whose settings hold the connection
 * credentials.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting.Services;

/// <summary>
/// Implementation of Bexio accounting service
/// </summary>
public partial class BexioAccountingService : IBexioAccountingService
{
    /// <summary>
    /// An id of 0 or less, or a missing connection, returns a getString message without calling
    /// Bexio. A response only counts when its contact id is positive. A not-found reply puts the
    /// contact id between two getString texts.
    /// </summary>
    public async Task<(BexioContact? Contact, string? Message)> GetContactAsync(
        BexioAccountingSettings settings,
        int storeId,
        int contactId)
    {
        if (contactId <= 0) return (null, getString("63394"));
        if (!await IsConnectedAsync(settings, storeId)) return (null, getString("62690"));
        var connection = await CreateConnectionAsync(settings, storeId);
        var response = await _bexioHttpClient.GetContactAsync(connection, contactId);
        return response.IsSuccess && response.Data?.Id > 0
            ? (response.Data, null)
            : (null, response.IsNotFound
                ? $"{getString("57682")}{contactId}{getString("62730")}"
                : response.Error ?? getString("61475"));
    }
    /// <summary>
    /// OAuth mode looks up the store holding the refresh token; token mode looks up the store where
    /// AccessToken is set.
    /// </summary>
    private async Task<int> GetCredentialStoreAsync(
        BexioAccountingSettings settings,
        int storeId)
        => settings.ConnectionMode == ConnectionMode.OAuth
            ? await GetRefreshTokenStoreAsync(storeId)
            : await GetSettingStoreAsync(settings, x => x.AccessToken!, storeId);
}
