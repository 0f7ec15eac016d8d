/*
 * Drives the plug-in's admin configuration page and its tool actions over HTTP on a fresh
 * ShopHost, and reads or writes BexioAccountingSettings directly through ISettingService to set up
 * state and check what a post stored. FormOf scrapes the rendered settings form into the fields a
 * browser would submit. PostPageAsync replays those fields with some values replaced and a button
 * name added, so the controller runs the matching action. ShopHost.PostFormAsync adds the
 * anti-forgery token on every post. Tests that must see a redirect itself use the client that does
 * not follow redirects.
 */
using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.BexioAccounting.Models;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Web.Framework.Mvc.ModelBinding;
using Field = System.Collections.Generic.KeyValuePair<string, string>;

namespace MelveVo.Plugin.Misc.BexioAccounting.Tests;

/// <summary>The configuration page and its tools, through the stand-in host's admin (/Admin/BexioAccountingSettings/...)</summary>
public class SettingsPageTests : IDisposable
{
    /// <summary>
    /// Page is the configure action, Tools the prefix of the other actions, and Scope the host's
    /// action that switches the active store scope the page then edits.
    /// </summary>
    private const string Page = "/Admin/BexioAccountingSettings/Configure", Tools = "/Admin/BexioAccountingSettings/",
        Scope = "/Admin/Setting/ChangeStoreScopeConfiguration";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own host, content root and
    /// SQLite file.
    /// </summary>
    private readonly ShopHost _host = new();
    /// <summary>
    /// _client follows redirects and returns the page shown after a post; _raw stops at the
    /// redirect so its status and Location can be checked.
    /// </summary>
    private readonly HttpClient _client, _raw;

    public SettingsPageTests()
    {
        (_client, _raw) = (_host.CreateClient(), _host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }));
        // The access tokens are cleared through a static call, so a token cached in an earlier
        // test cannot make this one look connected.
        BexioHttpClient.ClearAccessTokens();
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Each call opens a new scope and points EngineContext at this host.
    /// </summary>
    private T Get<T>() where T : notnull => _host.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Store id 0 loads the shared values; another id loads that store's values.
    /// </summary>
    private Task<BexioAccountingSettings> LoadAsync(int storeId = 0) => Get<ISettingService>().LoadSettingAsync<BexioAccountingSettings>(storeId);

    /// <summary>
    /// Loads the shared settings, lets the caller change them and saves them back.
    /// </summary>
    private async Task SaveAsync(Action<BexioAccountingSettings> change)
    {
        var settings = await LoadAsync();
        change(settings);
        await Get<ISettingService>().SaveSettingAsync(settings);
    }

    /// <summary>
    /// Stores BexioServer's token together with company and user ids, so the page treats the shop
    /// as connected without going through OAuth.
    /// </summary>
    private Task ConnectedAsync() => SaveAsync(s => { s.AccessToken = BexioServer.Token; s.CompanyId = "1"; s.UserId = 1; });

    /// <summary>The settings form's fields as the browser posts them (checked boxes, selected options)</summary>
    private static List<Field> FormOf(string page)
    {
        // Only the form posting to Page is read. Singleline lets the match span lines, and the
        // lazy match stops at the first closing form tag.
        var form = Regex.Match(page, $"<form method=\"post\" action=\"{Page}\">(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
        // The space before the attribute name keeps, for example, data-name from matching name. A
        // missing attribute reads as an empty string.
        static string Attr(string tag, string name) => WebUtility.HtmlDecode(Regex.Match(tag, $" {name}=\"([^\"]*)\"").Groups[1].Value);
        // Unchecked checkboxes are dropped, as a browser does. The token field is dropped because
        // PostFormAsync appends its own, and the post would otherwise carry two.
        var fields = Regex.Matches(form, "<input [^>]*>").Select(m => m.Value).Where(tag => Attr(tag, "type") != "checkbox" || tag.Contains("checked="))
            .Select(tag => new Field(Attr(tag, "name"), Attr(tag, "value"))).Where(field => field.Key != "__RequestVerificationToken").ToList();
        // Only options written as selected="selected" followed by value are taken, so a select
        // with no such option posts nothing.
        foreach (Match select in Regex.Matches(form, "<select [^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            fields.AddRange(Regex.Matches(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"").Select(o => new Field(select.Groups[1].Value, WebUtility.HtmlDecode(o.Groups[1].Value))));
        // The optional line break is the one the HTML parser ignores right after a textarea's
        // opening tag.
        foreach (Match area in Regex.Matches(form, "<textarea [^>]*name=\"([^\"]*)\"[^>]*>\r?\n?(.*?)</textarea>", RegexOptions.Singleline))
            fields.Add(new(area.Groups[1].Value, WebUtility.HtmlDecode(area.Groups[2].Value)));
        return fields;
    }

    /// <summary>Opens the page, changes fields of its form, posts it with a button and answers the page shown next</summary>
    private async Task<string> PostPageAsync(string button, params (string Name, string Value)[] changes)
    {
        // Each change replaces the form field of the same name, or is added if the form has none.
        // The button goes last with an empty value; only its name picks the action.
        var fields = FormOf(await _client.GetStringAsync(Page)).Where(field => changes.All(change => change.Name != field.Key))
            .Concat(changes.Select(change => new Field(change.Name, change.Value))).Append(new(button, ""));
        // The answer is HTML-decoded so tests can look for messages containing quotes or
        // apostrophes as plain text.
        return WebUtility.HtmlDecode(await (await ShopHost.PostFormAsync(_client, Page, fields)).Content.ReadAsStringAsync());
    }

    /// <summary>No resource key shown as such (a key without a resource reads back as the key)</summary>
    private static void AssertNoRawKeys(string page) =>
        Assert.DoesNotMatch(@"(Admin|Plugins|Enums|MelveVo)\.[A-Z]\w*\.", Regex.Replace(page, "<script.*?</script>|<[^>]*>", " ", RegexOptions.Singleline));

    [Fact]
    public async Task Page_lists_are_empty_until_connected()
    {
        var page = await _client.GetStringAsync(Page);
        Assert.Contains("Not connected", page);
        // Before connecting, the sales account select holds just the Choose option with value 0.
        Assert.Matches("name=\"SalesAccountId\">\\s*<option selected=\"selected\" value=\"0\">Choose</option>\\s*</select>", page);
        AssertNoRawKeys(page);
        // Every ConfigurationModel property that has a resource display name must also have a
        // .Hint resource.
        foreach (var key in typeof(ConfigurationModel).GetProperties().Select(p => p.GetCustomAttribute<NopResourceDisplayNameAttribute>()?.ResourceKey).OfType<string>())
            Assert.NotEqual(key + ".Hint", await Get<ILocalizationService>().GetResourceAsync(key + ".Hint"));

        await ConnectedAsync();
        page = await _client.GetStringAsync(Page);

        Assert.DoesNotContain("Not connected", page);
        AssertNoRawKeys(page);
        // These option values come from BexioServer's company data and appear only once the page
        // can query it.
        Assert.All(["150", "28", "bank:1"], value => Assert.Contains($"<option value=\"{value}\">", page));
    }

    [Fact]
    public async Task Page_posts_back_every_setting_and_the_payment_account_the_export_reads()
    {
        //every setting the page edits gets a value other than the installed one
        var fixedFields = "ConnectionMode AccessToken TokenSavedOnUtc TokenExpiresOnUtc CompanyId CompanyName CompanyVatNumber UserId UserName ContactKey AllowContactCreation Version";
        // Every editable property gets a value that differs from the installed one. Bools are
        // flipped, ints become 7, strings become "Text of " plus the name, DateTimes a fixed date,
        // and enums their last value.
        await SaveAsync(s =>
        {
            foreach (var p in typeof(BexioAccountingSettings).GetProperties().Where(p => !fixedFields.Split(' ').Contains(p.Name)))
                p.SetValue(s, p.PropertyType == typeof(bool) ? !(bool)p.GetValue(s)! : p.PropertyType == typeof(int) ? 7
                    : p.PropertyType == typeof(string) ? "Text of " + p.Name : p.PropertyType == typeof(DateTime) ? new DateTime(2024, 5, 6, 7, 8, 9)
                    : Enum.GetValues(p.PropertyType).Cast<object>().Last());
            // Two of the generic strings are overwritten: one with a payment method's system name,
            // the other with a message containing NetworkLinkPlaceholder.
            s.ExcludedPaymentMethods = "Payments.Manual";
            s.BexioSendMessage = "Hello " + BexioAccountingDefaults.NetworkLinkPlaceholder;
        });
        // A JSON snapshot of all properties. If the form fails to render or bind any setting,
        // saving it changes the snapshot and the comparison below fails.
        var before = Newtonsoft.Json.JsonConvert.SerializeObject(await LoadAsync());

        // The payment account field is posted by name, and "service:2" is the value stored for
        // that payment method.
        await PostPageAsync("save", ("PaymentAccount_Payments.Manual", "service:2"));

        Assert.Equal(before, Newtonsoft.Json.JsonConvert.SerializeObject(await LoadAsync()));
        // Reads the per-method key for store 1, falling back to the shared value.
        var stored = await Get<ISettingService>().GetSettingByKeyAsync<string>(BexioAccountingDefaults.PaymentAccountSettingPrefix + "Payments.Manual", "", 1, true);
        // ParsePaymentAccount turns "service:2" into (null, 2).
        Assert.Equal(((int?)null, (int?)2), BexioAccountingService.ParsePaymentAccount(stored));
        Assert.Contains("<option selected=\"selected\" value=\"service:2\">", await _client.GetStringAsync(Page));
    }

    [Fact]
    public async Task Store_scope_save_keeps_its_override_and_a_blank_secret()
    {
        // Shared values for the title and the client secret.
        await SaveAsync(s => { s.InvoiceTitle = "Shared title"; s.ClientSecret = "stored-secret"; });
        // Switches the admin to store 1, so the next save writes store overrides.
        await ShopHost.PostFormAsync(_client, Scope, [new("storeid", "1")]);

        // The override box is posted checked, and the secret is posted blank.
        var page = await PostPageAsync("save", ("InvoiceTitle", "Store title"), ("InvoiceTitle_OverrideForStore", "true"), ("ClientSecret", ""));

        Assert.Contains("notification-success", page);
        AssertNoRawKeys(page);
        // Only store 1 gets the new title while the shared title stays. The blank secret leaves
        // the stored one in place.
        Assert.Equal(("Store title", "Shared title", "stored-secret"), ((await LoadAsync(1)).InvoiceTitle, (await LoadAsync()).InvoiceTitle, (await LoadAsync(1)).ClientSecret));
        Assert.Matches("<input checked=\"checked\" [^>]*id=\"InvoiceTitle_OverrideForStore\"", page);
        // Back in shared scope, the page shows the shared title again.
        await ShopHost.PostFormAsync(_client, Scope, [new("storeid", "0")]);
        Assert.Contains("value=\"Shared title\"", await _client.GetStringAsync(Page));
    }

    [Theory]
    [InlineData("MaxUploadAttempts", "99999999999", 5)]
    [InlineData("MaxUploadAttempts", "500", 100)]
    public async Task Numbers_out_of_range_are_refused_or_clamped(string field, string value, int stored)
    {
        var page = await PostPageAsync("save", (field, value));

        // 99999999999 does not fit an int, so binding refuses it and the setting stays at 5. 500
        // parses and is clamped to 100.
        Assert.Equal(!int.TryParse(value, out _), page.Contains($"The value '{value}' is not valid for Max upload attempts."));
        Assert.Equal(stored, typeof(BexioAccountingSettings).GetProperty(field)!.GetValue(await LoadAsync()));
    }

    [Theory]
    [InlineData(BexioServer.Token, "Connected to Muster Shop AG (VAT CHE-123.456.789 MWST) as Max Muster.")]
    [InlineData("wrong-token", "Bexio connection failed: ")]
    public async Task Test_connection_shows_company_and_user_or_the_error(string token, string message) =>
        Assert.Contains(message, await PostPageAsync("testconnection", ("AccessToken", token)));

    [Theory]
    [InlineData("", "Connected to Bexio: Muster Shop AG")]
    [InlineData("forged", "The Bexio sign-in answer is invalid or expired.")]
    [InlineData("stale", "The Bexio sign-in answer is invalid or expired.")]
    public async Task OAuth_connect_and_the_callback_state_check(string tamper, string message)
    {
        // The post uses _raw so the redirect to the authorize address can be read instead of
        // followed.
        var fields = FormOf(await _raw.GetStringAsync(Page)).Where(f => f.Key is not ("ClientId" or "ClientSecret"))
            .Concat([new("ClientId", "app"), new("ClientSecret", "secret"), new("connect", "")]);
        var authorize = (await ShopHost.PostFormAsync(_raw, Page, fields)).Headers.Location!;
        Assert.StartsWith(BexioServer.Url, authorize.ToString());
        // A separate client plays the browser at BexioServer, and its answer redirects to the
        // plug-in's callback.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var callback = (await browser.GetAsync(authorize)).Headers.Location!;
        Assert.Equal(Tools + "CallbackAuth", callback.AbsolutePath);
        // "forged" replaces the state parameter the callback receives.
        var query = tamper == "forged" ? Regex.Replace(callback.PathAndQuery, "state=[^&]*", "state=forged") : callback.PathAndQuery;
        // "stale" rewrites the trailing digits of the saved state to ticks from 31 minutes ago,
        // making the state look that old.
        if (tamper == "stale")
        {
            var (attributes, customer) = (Get<IGenericAttributeService>(), await Get<IWorkContext>().GetCurrentCustomerAsync());
            var saved = await attributes.GetAttributeAsync<string>(customer, BexioAccountingDefaults.OAuthStateAttribute);
            await attributes.SaveAttributeAsync(customer, BexioAccountingDefaults.OAuthStateAttribute, Regex.Replace(saved, @"\d+$", DateTime.UtcNow.AddMinutes(-31).Ticks.ToString()));
        }

        // The callback redirects back to the page in all three cases. The outcome shows as a
        // message on the next load.
        Assert.EndsWith(Page, (await _raw.GetAsync(query)).Headers.Location!.ToString());

        Assert.Contains(message, WebUtility.HtmlDecode(await _raw.GetStringAsync(Page)));
        // Only the untampered sign-in leaves the shop connected.
        Assert.Equal(tamper == "", await Get<IBexioAccountingService>().IsConnectedAsync(await LoadAsync(), 0));
    }

    [Fact]
    public async Task Disconnect_clears_the_connection()
    {
        await ConnectedAsync();

        // Posting disconnect clears the stored access token, so the page shows "Not connected"
        // again.
        var page = await PostPageAsync("disconnect");

        Assert.Contains("Disconnected from Bexio.", page);
        Assert.Contains("Not connected", page);
        Assert.True(string.IsNullOrEmpty((await LoadAsync()).AccessToken));
    }

    [Fact]
    public async Task Reload_lists_clears_the_cached_bexio_lists()
    {
        await ConnectedAsync();
        // Counts the bank accounts the plug-in service returns, which go through its list cache.
        async Task<int> CountAsync() => (await Get<IBexioAccountingService>().GetBankAccountsAsync(await LoadAsync(), 0)).BankAccounts.Count;
        Assert.Equal(2, await CountAsync());
        // Adds a third account straight to BexioServer's data; the plug-in has not seen it yet.
        var bankAccounts = BexioServer.Store.Company["bank_accounts"]!.AsArray();
        bankAccounts.Add(new JsonObject { ["id"] = 3, ["name"] = "New account", ["currency_id"] = 1, ["account_id"] = 77 });
        try
        {
            // Still 2, because the list is served from the cache.
            Assert.Equal(2, await CountAsync());
            // The reloadlists button empties the cache and redirects, so the next count sees the
            // new account.
            Assert.Equal(HttpStatusCode.Redirect, (await ShopHost.PostFormAsync(_raw, Page, [new("reloadlists", "")])).StatusCode);
            Assert.Equal(3, await CountAsync());
        }
        finally
        {
            // BexioServer is started once and shared by all tests, so the added account is removed
            // again.
            bankAccounts.RemoveAt(2);
        }
    }

    [Fact]
    public async Task Run_export_now_answers_with_the_licence_message()
    {
        // The action answers JSON rather than a page. Here it refuses with the trial message.
        var answer = JsonNode.Parse(await (await ShopHost.PostFormAsync(_client, Tools + "ManualRunTask", [])).Content.ReadAsStringAsync())!;

        Assert.False((bool)answer["success"]!);
        Assert.Contains("The trial period of the Bexio Accounting plug-in has ended.", (string)answer["message"]!);
    }

    [Fact]
    public async Task Restore_texts_installs_the_resources_again()
    {
        // One restored resource is deleted first, so the action has something to reinstall.
        await Get<ILocalizationService>().DeleteLocaleResourcesAsync("Plugins.Misc.BexioAccounting.Resources.Restored");

        var response = await ShopHost.PostFormAsync(_client, Tools + "RestoreDefaultResources", []);

        Assert.Contains("Texts restored.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Debug_log_is_downloaded_and_cleared()
    {
        // With debug info on, the plug-in logs the API calls that the connection test makes.
        await SaveAsync(s => s.showDebugInfo = true);
        await PostPageAsync("testconnection", ("AccessToken", BexioServer.Token));

        // The log is served as CSV and includes the company profile request.
        var file = await _raw.GetAsync(Tools + "GetLogFile");
        Assert.Equal("text/csv", file.Content.Headers.ContentType!.MediaType);
        Assert.Contains("/company_profile", await file.Content.ReadAsStringAsync());

        await _raw.GetAsync(Tools + "ClearLogFile");
        // After clearing, there is no log to serve, and the action redirects instead.
        Assert.Equal(HttpStatusCode.Redirect, (await _raw.GetAsync(Tools + "GetLogFile")).StatusCode);
    }

    /// <summary>
    /// The licence address points under BexioServer, which answers this request with 403.
    /// </summary>
    [Fact]
    public async Task Extend_trial_is_refused_by_the_licence_server() =>
        Assert.Contains("The licence server refused the request (403).", await _client.GetStringAsync(Tools + "ExtendTrial"));
}
