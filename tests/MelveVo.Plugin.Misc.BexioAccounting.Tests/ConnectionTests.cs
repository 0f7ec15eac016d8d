/*
 * Checks how IBexioAccountingService connects a shop to bexio. It covers the personal-access-token
 * test, the OAuth code exchange and refresh-token rotation, disconnecting per store scope, cached
 * reference lists, and an export run stopped by the licence check. Each test gets its own
 * PluginServices environment with the plugin freshly installed, so settings written by one test
 * never reach another. The BexioServer store is shared, though, and edits to it are undone in
 * finally. Settings change through SaveAsync's load-change-save round trip, and AuthorizeAsync
 * does the browser's sign-in to obtain an authorization code.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Services.Configuration;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.BexioAccounting.Tests;

public class ConnectionTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test has its own environment and
    /// settings, which Dispose releases.
    /// </summary>
    private readonly PluginServices _env = new();

    public ConnectionTests()
    {
        // A constructor cannot await, so the install is waited on synchronously. ClearAccessTokens
        // empties the static access-token cache, which outlives each environment and could
        // otherwise hand an earlier test's token to this one.
        _env.InstallPluginAsync().GetAwaiter().GetResult();
        BexioHttpClient.ClearAccessTokens();
    }

    public void Dispose() => _env.Dispose();

    /// <summary>
    /// Resolved again on every use from this test's own environment.
    /// </summary>
    private IBexioAccountingService Service => _env.Get<IBexioAccountingService>();

    private Task<BexioAccountingSettings> LoadAsync() => _env.Get<ISettingService>().LoadSettingAsync<BexioAccountingSettings>();

    /// <summary>
    /// Loads the current settings, applies only the given changes and saves them, so other values
    /// stay as they were.
    /// </summary>
    private async Task SaveAsync(Action<BexioAccountingSettings> change)
    {
        var settings = await LoadAsync();
        change(settings);
        await _env.Get<ISettingService>().SaveSettingAsync(settings);
    }

    /// <summary>Signs in at the stand-in's authorize endpoint, as the browser does after Connect, and returns the code</summary>
    private async Task<(string Code, Nop.Core.Domain.Stores.Store Store)> AuthorizeAsync()
    {
        // Switches the connection to OAuth with the same client id the authorize URL below sends.
        await SaveAsync(s => { s.ConnectionMode = ConnectionMode.OAuth; s.ClientId = "app"; s.ClientSecret = "secret"; });
        var store = (await _env.Get<IStoreService>().GetAllStoresAsync()).First();
        var url = QueryHelpers.AddQueryString(BexioServer.Url + "/realms/bexio/protocol/openid-connect/auth", new Dictionary<string, string?>
        {
            ["response_type"] = "code", ["client_id"] = "app", ["redirect_uri"] = Service.GetRedirectUri(store), ["state"] = "s"
        });
        // Redirects are not followed, so the code can be read from the Location of the callback
        // redirect.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var location = (await client.GetAsync(url)).Headers.Location!;
        return (QueryHelpers.ParseQuery(location.Query)["code"].ToString(), store);
    }

    [Fact]
    public async Task Personal_access_token_connects_and_stores_company_vat_and_user()
    {
        // Only the token is set; company, VAT number and user are filled in by the connection
        // test.
        await SaveAsync(s => s.AccessToken = BexioServer.Token);

        // Scope 0 is the setting shared by all stores.
        var (profile, user, message) = await Service.TestConnectionAsync(0);

        Assert.Null(message);
        Assert.Equal("Muster Shop AG", profile.Name);
        var settings = await LoadAsync();
        Assert.Equal(("1", "Muster Shop AG", "CHE-123.456.789 MWST", user.Id, user.DisplayName),
            (settings.CompanyId, settings.CompanyName, settings.CompanyVatNumber, settings.UserId, settings.UserName));
        Assert.True(await Service.IsConnectedAsync(settings, 0));
        Assert.Equal(31, settings.ZeroTaxId);
    }

    /// <summary>
    /// An empty token gets a prompt to enter one, and a wrong one gets the server's 401 text.
    /// </summary>
    [Theory]
    [InlineData("", "Enter the bexio token")]
    [InlineData("wrong-token", "access token is missing, invalid or expired")]
    public async Task Test_without_or_with_a_wrong_token_gives_a_clear_message_and_stores_nothing(string token, string expected)
    {
        await SaveAsync(s => s.AccessToken = token);

        var (profile, user, message) = await Service.TestConnectionAsync(0);

        Assert.Equal((null, null), (profile, user));
        Assert.Contains(expected, message);
        var settings = await LoadAsync();
        // CompanyId may be null or empty when nothing was stored, so null is turned into an empty
        // string before comparing.
        Assert.Equal((string.Empty, 0), (settings.CompanyId ?? string.Empty, settings.UserId));
    }

    [Fact]
    public async Task OAuth_code_is_exchanged_refresh_token_stored_and_a_reused_code_refused()
    {
        var (code, store) = await AuthorizeAsync();

        // Exchanges the code and stores the connection under scope 0. On success, the message
        // names the connected company.
        var (success, message) = await Service.CompleteAuthorizationAsync(0, store, code);

        Assert.True(success, message);
        Assert.Contains("Muster Shop AG", message);
        Assert.True(await Service.HasRefreshTokenAsync(0));
        // The stored refresh token is read back through CreateConnectionAsync and must be one the
        // server has issued.
        var connection = await Service.CreateConnectionAsync(await LoadAsync(), 0);
        Assert.Contains(connection.RefreshToken, BexioServer.Store.RefreshTokens.Keys);
        Assert.True(await Service.IsConnectedAsync(await LoadAsync(), 0));

        //a new access token rotates the refresh token, which is stored
        BexioHttpClient.ClearAccessTokens();
        // The cache was emptied just before, so this connection test has to use the refresh grant,
        // and the stored refresh token changes.
        Assert.NotNull((await Service.TestConnectionAsync(0)).Profile);
        var rotated = (await Service.CreateConnectionAsync(await LoadAsync(), 0)).RefreshToken;
        Assert.NotEqual(connection.RefreshToken, rotated);
        Assert.Contains(rotated, BexioServer.Store.RefreshTokens.Keys);

        // Codes are single-use, so completing again with the same code fails with a message.
        var again = await Service.CompleteAuthorizationAsync(0, store, code);
        Assert.False(again.Success);
        Assert.False(string.IsNullOrEmpty(again.Message));
    }

    /// <summary>
    /// Runs for scope 0 and for store 1's own settings.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public async Task Disconnect_revokes_the_refresh_token_and_clears_the_connection(int storeScope)
    {
        var (code, store) = await AuthorizeAsync();
        Assert.True((await Service.CompleteAuthorizationAsync(storeScope, store, code)).Success);
        // Read for the same scope the connection was stored under.
        var settings = await _env.Get<ISettingService>().LoadSettingAsync<BexioAccountingSettings>(storeScope);
        var refreshToken = (await Service.CreateConnectionAsync(settings, storeScope)).RefreshToken;
        Assert.True(await Service.IsConnectedAsync(settings, storeScope));

        var (success, message) = await Service.DisconnectAsync(storeScope);

        Assert.True(success);
        Assert.Null(message);
        // The refresh token is revoked on the server, not only removed from the settings.
        Assert.DoesNotContain(refreshToken, BexioServer.Store.RefreshTokens.Keys);
        settings = await _env.Get<ISettingService>().LoadSettingAsync<BexioAccountingSettings>(storeScope);
        Assert.False(await Service.HasRefreshTokenAsync(storeScope));
        // Company and user are reset to empty strings and 0, not to null.
        Assert.Equal((string.Empty, string.Empty, 0), (settings.CompanyId, settings.CompanyName, settings.UserId));
        Assert.False(await Service.IsConnectedAsync(settings, storeScope));
    }

    [Fact]
    public async Task Disconnect_of_a_store_without_own_connection_is_refused()
    {
        // Nothing was connected for store 1 in this fresh environment, so the call fails with this
        // message.
        Assert.Equal((false, "No credentials found"), await Service.DisconnectAsync(1));
    }

    [Fact]
    public async Task Lists_load_and_stay_cached_until_the_cache_is_cleared()
    {
        // Connects with the token first; the lists below are read with the settings this saves.
        await SaveAsync(s => s.AccessToken = BexioServer.Token);
        await Service.TestConnectionAsync(0);
        var settings = await LoadAsync();

        //taxes are loaded and cached per validity date
        Assert.Contains((await Service.GetSalesTaxesAsync(settings, 0, new DateTime(2025, 1, 1))).Taxes, tax => tax.Id == 28);
        // Tax 28 is valid on the first date but not on the second. A cache that ignored the date
        // would return the first list again here.
        Assert.DoesNotContain((await Service.GetSalesTaxesAsync(settings, 0, new DateTime(2020, 1, 1))).Taxes, tax => tax.Id == 28);
        Assert.NotEmpty((await Service.GetAccountsAsync(settings, 0)).Accounts);
        Assert.NotEmpty((await Service.GetBankAccountsAsync(settings, 0)).BankAccounts);
        Assert.NotEmpty((await Service.GetCurrenciesAsync(settings, 0)).Currencies);
        Assert.NotEmpty((await Service.GetPaymentTypesAsync(settings, 0)).PaymentTypes);
        // Unit count before the server's list is changed.
        var units = (await Service.GetUnitsAsync(settings, 0)).Units.Count;

        var list = BexioServer.Store.Company["units"]!.AsArray();
        // Added straight to the server's data, bypassing the service and its cache.
        list.Add(new JsonObject { ["id"] = 999, ["name"] = "Box" });
        try
        {
            // Still the old count, because the cached list is returned without a new request.
            Assert.Equal(units, (await Service.GetUnitsAsync(settings, 0)).Units.Count);
            await Service.ClearCacheAsync();
            // After the cache is cleared, the new unit is loaded too.
            Assert.Equal(units + 1, (await Service.GetUnitsAsync(settings, 0)).Units.Count);
        }
        finally
        {
            // Removes the unit added above so the shared store is as before.
            list.RemoveAt(list.Count - 1);
        }
    }

    [Fact]
    public async Task Export_run_stops_with_the_licence_message_and_exports_nothing()
    {
        // Connects and sets a sales account before the run.
        await SaveAsync(s => { s.AccessToken = BexioServer.Token; s.SalesAccountId = 77; });
        await Service.TestConnectionAsync(0);
        // Invoice count on the server before the run, to show afterwards that none was added.
        var invoices = BexioServer.Store.Invoices.Count;

        // With waitForRun: true the call returns after the run, so the result already holds its
        // errors and counts.
        var result = await Service.ExportOrdersAsync(waitForRun: true);

        // The only error is exactly the licence message that TestDataPlugin gives.
        Assert.Equal(await _env.Get<TestDataPlugin>().GetMessageAboutLicenceAsync(), Assert.Single(result.Errors));
        Assert.Equal((0, 0), (result.Processed, result.Succeeded));
        Assert.Equal(invoices, BexioServer.Store.Invoices.Count);
    }
}
