/*
 * Drives the plugin's admin log pages and tax-mapping pages over HTTP against an in-process shop
 * host, and checks the export's use of a mapping. Each test gets a new host and a client that does
 * not follow redirects, so a redirect's target can be read from its Location header. Log rows and
 * mappings are written or read through services taken from a fresh DI scope, while pages and grids
 * are reached with form posts. Tests that need Bexio data first save the server's token and run
 * the service's connection test, and one test temporarily adds a tax to the server's company data.
 */
using System.Net;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.BexioAccounting.Tests;

/// <summary>The integration log pages and the tax-mapping pages in the stand-in host's admin</summary>
public class LogAndTaxMappingPageTests : IDisposable
{
    private readonly ShopHost _host = new();
    private readonly HttpClient _client;

    /// <summary>
    /// Redirects are not followed, so Location can read the target of a redirect such as Delete's
    /// return to the list.
    /// </summary>
    public LogAndTaxMappingPageTests() => _client = _host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public void Dispose() => _host.Dispose();

    private Task<HttpResponseMessage> PostAsync(string url, params (string Name, string Value)[] form) =>
        ShopHost.PostFormAsync(_client, url, form.Select(field => new KeyValuePair<string, string>(field.Name, field.Value)));

    /// <summary>
    /// The action is awaited inside the using block, so the scope and its scoped services stay
    /// alive until the work finishes and are disposed only afterwards.
    /// </summary>
    private async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = _host.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>
    /// Returns null when the response is not a redirect, which lets an assertion on the target fail
    /// with a clear mismatch rather than an exception.
    /// </summary>
    private static string Location(HttpResponseMessage response) => response.Headers.Location?.OriginalString;

    /// <summary>
    /// Reads the boolean "Result" property from the JSON body of an AJAX action; it throws if the
    /// body has no such property.
    /// </summary>
    private static async Task<bool> ResultAsync(HttpResponseMessage response) => (bool)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["Result"]!;

    /// <summary>Writes log rows as the export does (LogAsync with the loaded settings); returns the ids newest first</summary>
    private Task<int[]> WriteLogAsync(params (int StoreId, BexioLogType Type, BexioLogLevel Level, string Message, string Details, int OrderId, string Sku)[] rows) =>
        InScopeAsync(async services =>
        {
            // Settings are loaded first because LogAsync takes them as an argument on each call.
            var settings = await services.GetRequiredService<ISettingService>().LoadSettingAsync<BexioAccountingSettings>();
            var log = services.GetRequiredService<IBexioLogService>();
            foreach (var row in rows)
                await log.LogAsync(settings, row.StoreId, row.Type, row.Level, row.Message, row.Details, row.OrderId, row.Sku);
            // Returns the ids of every row in the log, not only the rows written here; each test
            // starts with an empty log on its own host.
            return (await log.SearchAsync()).Select(item => item.Id).ToArray();
        });

    private async Task<JsonArray> GridAsync(string url, params (string, string)[] filters)
    {
        // Paging fields come first and caller filters are appended; a page of 50 is larger than
        // any log or mapping list these tests build.
        var response = await PostAsync(url, [("Start", "0"), ("Length", "50"), .. filters]);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["Data"]!.AsArray();
    }

    private async Task<string[]> LogMessagesAsync(params (string, string)[] filters) =>
        (await GridAsync("/Admin/BexioAccountingLog/LogList", filters)).Select(row => (string)row!["Message"]).ToArray();

    /// <summary>Connects store scope 0 with the token through the service's own test</summary>
    private Task ConnectAsync() => InScopeAsync(async services =>
    {
        // Saving the token is enough to connect: the connection test then reads the company from
        // the server, and its null Message means success.
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<BexioAccountingSettings>();
        settings.AccessToken = BexioServer.Token;
        await settingService.SaveSettingAsync(settings);
        Assert.Null((await services.GetRequiredService<IBexioAccountingService>().TestConnectionAsync(0)).Message);
        // The value 0 is returned only because InScopeAsync needs a result type.
        return 0;
    });

    /// <summary>
    /// With no arguments this builds a mapping that has no tax, no account, VAT type -1 and no
    /// note, which is the case the model refuses; any argument passed makes a choice.
    /// </summary>
    private static (string, string)[] Mapping(string countryId = "0", string taxId = "0", string mwstTypeId = "-1", string note = "") =>
        [("StoreId", "0"), ("CountryId", countryId), ("CustomerTypeId", "0"), ("TaxId", taxId), ("AccountId", "0"), ("MwstTypeId", mwstTypeId), ("TaxNote", note), ("DisplayOrder", "1")];

    private Task<IList<BexioTaxMapping>> MappingsAsync() =>
        InScopeAsync(async services => (IList<BexioTaxMapping>)await services.GetRequiredService<IBexioTaxMappingService>().GetAllAsync());

    [Theory]
    [InlineData("", "", "Connected|Payment registered|Invoice refused")]
    [InlineData("StoreId", "1", "Payment registered|Invoice refused")]
    [InlineData("LogTypeId", "7", "Payment registered")]
    [InlineData("LogLevelId", "5", "Invoice refused")]
    [InlineData("OrderId", "7", "Invoice refused")]
    [InlineData("SearchText", "HTTP 422", "Invoice refused")]
    [InlineData("CreatedTo", "today", "Connected|Payment registered|Invoice refused")]
    [InlineData("CreatedFrom", "tomorrow", "")]
    public async Task Log_lists_what_the_export_wrote_newest_first_and_filters_it(string name, string value, string expected)
    {
        // Rows are written oldest first, so newest first the list reads Connected, Payment
        // registered, Invoice refused. Only the first row has order 7 and "HTTP 422" in its
        // details, two rows are in store 1, and all three are created now.
        await WriteLogAsync((1, BexioLogType.OrderUpload, BexioLogLevel.Error, "Invoice refused", "HTTP 422 tax", 7, "TEA-1"),
            (1, BexioLogType.Payment, BexioLogLevel.Success, "Payment registered", null, 0, null),
            (0, BexioLogType.Connection, BexioLogLevel.Information, "Connected", null, 0, null));
        // Date filters are built at run time: up to today keeps all three rows, and from tomorrow
        // keeps none, which string.Join turns into the empty expected string.
        value = value switch { "today" => DateTime.Now.ToString("yyyy-MM-dd"), "tomorrow" => DateTime.Now.AddDays(1).ToString("yyyy-MM-dd"), _ => value };

        var messages = await LogMessagesAsync(name == "" ? [] : [(name, value)]);

        Assert.Equal(expected, string.Join("|", messages));
    }

    [Fact]
    public async Task Log_list_opens_with_its_filters_an_entry_with_its_details_and_a_missing_one_goes_back_to_the_list()
    {
        // The details and the SKU are written only to the log, so finding them on the View page
        // proves it shows the stored entry.
        var ids = await WriteLogAsync((1, BexioLogType.OrderUpload, BexioLogLevel.Error, "Invoice refused", "HTTP 422 tax rate", 7, "TEA-1"));

        var list = await _client.GetStringAsync("/Admin/BexioAccountingLog/List?orderId=7");
        var page = await _client.GetStringAsync($"/Admin/BexioAccountingLog/View/{ids[0]}");
        // Id 999 is not in the log, so View redirects back to the list rather than showing an
        // empty page.
        var missing = await _client.GetAsync("/Admin/BexioAccountingLog/View/999");

        // The orderId query string comes back as the value of the filter field, and the log-type
        // drop-down is rendered with its options.
        Assert.Contains("name=\"OrderId\" value=\"7\"", list);
        Assert.Contains("<option value=\"2\">Order upload</option>", list);
        Assert.Contains("HTTP 422 tax rate", page);
        Assert.Contains("TEA-1", page);
        Assert.Equal("/Admin/BexioAccountingLog/List", Location(missing));
    }

    [Fact]
    public async Task Log_entries_are_deleted_one_and_selected()
    {
        // Writes four rows with messages a to d; newest first, ids[0] is d, ids[1] is c and ids[2]
        // is b.
        var ids = await WriteLogAsync([.. "abcd".Select(m => (1, BexioLogType.Sync, BexioLogLevel.Information, m.ToString(), (string)null, 0, (string)null))]);

        // Delete removes d and redirects, DeleteSelected removes c and b and answers with JSON,
        // and a post with no ids answers 204 without a body, so only "a" is left.
        var deleted = await PostAsync("/Admin/BexioAccountingLog/Delete", ("id", ids[0].ToString()));
        var selected = await PostAsync("/Admin/BexioAccountingLog/DeleteSelected", ("selectedIds", ids[1].ToString()), ("selectedIds", ids[2].ToString()));
        var none = await PostAsync("/Admin/BexioAccountingLog/DeleteSelected");

        Assert.Equal("/Admin/BexioAccountingLog/List", Location(deleted));
        Assert.True(await ResultAsync(selected));
        Assert.Equal(HttpStatusCode.NoContent, none.StatusCode);
        Assert.Equal(["a"], await LogMessagesAsync());
    }

    [Fact]
    public async Task Clear_all_empties_the_log()
    {
        // Clear all is expected to empty the log whatever the row's store, type or order.
        await WriteLogAsync((0, BexioLogType.Error, BexioLogLevel.Error, "b", null, 3, null));

        var response = await PostAsync("/Admin/BexioAccountingLog/ClearAll");

        Assert.True(await ResultAsync(response));
        Assert.Empty(await LogMessagesAsync());
    }

    [Fact]
    public async Task Tax_mapping_is_created_edited_listed_and_deleted()
    {
        // The "save" field redirects to the list, while "save-continue" on the edit redirects back
        // to that mapping's edit page.
        var created = await PostAsync("/Admin/BexioAccountingTaxMapping/Create", [.. Mapping(countryId: "2", mwstTypeId: "2", note: "Export"), ("save", "")]);
        var id = Assert.Single(await MappingsAsync()).Id;
        // The edit sets tax 32 and VAT type 1 and drops the note, so the grid row must show the
        // new values and an empty note.
        var edited = await PostAsync("/Admin/BexioAccountingTaxMapping/Edit", [("Id", id.ToString()), .. Mapping(countryId: "2", taxId: "32", mwstTypeId: "1"), ("save-continue", "")]);
        var page = await _client.GetStringAsync($"/Admin/BexioAccountingTaxMapping/Edit/{id}");
        var row = Assert.Single(await GridAsync("/Admin/BexioAccountingTaxMapping/List"))!;
        var deleted = await PostAsync("/Admin/BexioAccountingTaxMapping/Delete", ("id", id.ToString()));

        Assert.Equal("/Admin/BexioAccountingTaxMapping/List", Location(created));
        Assert.Equal($"/Admin/BexioAccountingTaxMapping/Edit/{id}", Location(edited));
        // Store 0 shows as "Any" and account 0 as "Automatic"; the tax column shows the id 32 as
        // it stands, since this test never connects.
        Assert.Equal(("Any", "Germany", "32", "Automatic", "Excluding VAT", ""),
            ((string)row["StoreName"], (string)row["CountryName"], (string)row["TaxName"], (string)row["AccountName"], (string)row["MwstTypeName"], (string)row["TaxNote"]));
        Assert.Contains("Mapping updated.", page);
        Assert.Equal("/Admin/BexioAccountingTaxMapping/List", Location(deleted));
        Assert.Empty(await MappingsAsync());
    }

    [Theory]
    [InlineData("Create")]
    [InlineData("Edit")]
    public async Task Tax_mapping_without_any_choice_is_refused_with_the_models_message(string action)
    {
        // A mapping with only a note is allowed and gives an existing Id, so the Edit case has a
        // real row to overwrite.
        await PostAsync("/Admin/BexioAccountingTaxMapping/Create", [.. Mapping(note: "kept"), ("save", "")]);
        var id = (await MappingsAsync())[0].Id.ToString();

        // The Id field goes with both actions; the empty choice must be refused either way.
        var response = await PostAsync($"/Admin/BexioAccountingTaxMapping/{action}", [("Id", id), .. Mapping(), ("save", "")]);

        // A refused form is shown again with status 200 and the model's message instead of a
        // redirect, and the single mapping keeps its note, so nothing was inserted or overwritten.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Choose a tax, an account, a VAT type or a note.", await response.Content.ReadAsStringAsync());
        Assert.Equal("kept", Assert.Single(await MappingsAsync()).TaxNote);
    }

    [Fact]
    public async Task Tax_mapping_lists_Bexio_taxes_and_accounts_only_when_connected_and_shows_the_licence_banner()
    {
        // Before the connection the form shows the connect prompt and no Bexio tax option; after
        // it, taxes and accounts from the server are listed with code, name and rate.
        var before = await _client.GetStringAsync("/Admin/BexioAccountingTaxMapping/Create");
        await ConnectAsync();
        var after = await _client.GetStringAsync("/Admin/BexioAccountingTaxMapping/Create");
        var list = await _client.GetStringAsync("/Admin/BexioAccountingTaxMapping/List");

        Assert.Contains("Connect Bexio", before);
        Assert.DoesNotContain("UN81", before);
        Assert.DoesNotContain("Connect Bexio", after);
        Assert.Contains("UN81 - Umsatz Normalsatz 8.1% (8.1 %)", after);
        Assert.Contains("1020 - Bank", after);
        // The licence banner appears on the mapping list page, ahead of any export.
        Assert.Contains("The trial period of the Bexio Accounting plug-in has ended.", list);
    }

    [Theory]
    [InlineData("1", "99", 99)]
    [InlineData("2", "99", 28)]
    [InlineData("1", "30", 28)]
    public async Task Export_uses_the_mapping_of_the_orders_country_when_its_rate_fits(string countryId, string taxId, int expected)
    {
        // Adds a second active tax at 8.1 %, id 99, to the server's company data, so a mapping can
        // point at a tax whose rate fits the order line.
        var taxes = BexioServer.Store.Company["taxes"]!.AsArray();
        taxes.Add(new JsonObject { ["id"] = 99, ["code"] = "UN81B", ["name"] = "Normalsatz Versand", ["value"] = 8.1, ["is_active"] = true, ["start_year"] = 2024 });
        try
        {
            await ConnectAsync();
            // Places an order to country 1 for 2 × 54.05 with an 8.1 % rate; the order id is the
            // last segment of the redirect Location.
            var placed = await PostAsync("/Admin/Order/Create", ("Email", "anna@example.ch"), ("FirstName", "Anna"), ("LastName", "Meier"), ("Address1", "Marktgasse 5"),
                ("City", "Bern"), ("ZipPostalCode", "3011"), ("CountryId", "1"), ("PaymentMethodSystemName", "Payments.CheckMoneyOrder"),
                ("Items[0].Name", "Teapot"), ("Items[0].Sku", "TEA-1"), ("Items[0].Quantity", "2"), ("Items[0].UnitPriceInclTax", "54.05"), ("Items[0].TaxRate", "8.1"));
            var orderId = int.Parse(Location(placed)!.Split('/')[^1]);
            // Case 1 maps the order's own country to tax 99, which fits and is used. Case 2 maps
            // another country, and case 3 maps tax 30 for the order's country; both give 28.
            await PostAsync("/Admin/BexioAccountingTaxMapping/Create", [.. Mapping(countryId: countryId, taxId: taxId), ("save", "")]);

            var draft = await InScopeAsync(async services =>
            {
                var settings = await services.GetRequiredService<ISettingService>().LoadSettingAsync<BexioAccountingSettings>();
                var service = services.GetRequiredService<IBexioAccountingService>();
                var order = await services.GetRequiredService<IOrderService>().GetOrderByIdAsync(orderId);
                // Only the sales taxes valid on the order's date and the company country go into
                // the lists passed to the invoice builder.
                var lists = new BexioCompanyLists { Taxes = (await service.GetSalesTaxesAsync(settings, 0, order.CreatedOnUtc)).Taxes, CompanyCountryCode = "CH" };
                var store = await services.GetRequiredService<IStoreService>().GetStoreByIdAsync(order.StoreId);
                return await services.GetRequiredService<BexioInvoiceBuilder>().BuildAsync(order, settings, store, lists);
            });

            Assert.Null(draft.Error);
            // The first position with a tax id is the product line, so its tax id shows which tax
            // the mapping chose.
            Assert.Equal(expected, draft.Positions.First(position => position.TaxId != null).TaxId);
        }
        finally
        {
            // BexioServer.Store is reached through the type, so the added tax is removed in
            // finally to keep other tests from seeing it, even when an assertion fails.
            taxes.RemoveAt(taxes.Count - 1);
        }
    }
}
