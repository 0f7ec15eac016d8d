/*
 * Drives the order-sync monitor, its action buttons and the Bexio block on the order pages through
 * the admin of an in-process shop host. The constructor connects the plugin once with fixed
 * accounts and tax ids, a manual export trigger and an admin time zone of UTC+9. Orders are placed
 * by form post, and when asked they are queued and exported straight through the service, which
 * writes their sync row. Tests then change rows or add refunds through the services, post to the
 * sync controller and read its JSON or the rendered pages. One test swaps in a work context with a
 * current vendor to check the vendor path.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.BexioAccounting.Tests;

/// <summary>The order-sync monitor and the Bexio block of the order pages, in the stand-in shop host's admin</summary>
public class OrderSyncPageTests : IDisposable
{
    /// <summary>
    /// Base path of the sync controller; actions are appended to it.
    /// </summary>
    private const string Sync = "/Admin/BexioAccountingOrderSync/";
    private readonly ShopHost _host = new();
    private readonly HttpClient _client;

    public OrderSyncPageTests()
    {
        // Redirects are not followed, so download and redirect targets can be read from the
        // Location header.
        _client = _host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // A constructor cannot await, so the setup is run synchronously before any test.
        SetupAsync().GetAwaiter().GetResult();
    }

    public void Dispose() => _host.Dispose();

    private async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = _host.CreateScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>Connected with the stand-in's company data (manual trigger, no payments), admin time zone UTC+9</summary>
    private Task<int> SetupAsync(bool enabled = true) => InScopeAsync(async sp =>
    {
        var settings = sp.GetRequiredService<ISettingService>();
        // Tokyo puts admin times at UTC+9, which the monitor test uses to check the UpdatedOn
        // conversion.
        await settings.SetSettingAsync("DateTimeSettings.DefaultStoreTimeZoneId", "Asia/Tokyo");
        var s = await settings.LoadSettingAsync<BexioAccountingSettings>();
        (s.Enabled, s.AccessToken, s.ExportTrigger, s.CreatePayments) = (enabled, BexioServer.Token, ExportTrigger.Manual, false);
        (s.SalesAccountId, s.ShippingAccountId, s.RoundingAccountId, s.StandardTaxId, s.ReducedTaxId, s.SpecialTaxId, s.ZeroTaxId) = (150, 150, 152, 28, 29, 30, 32);
        (s.UnitId, s.InvoiceBankAccountId, s.DefaultPaymentBankAccountId) = (1, 1, 1);
        // The connection test runs only while no company is saved, so calling the setup again, as
        // the hidden-block test does, changes only the settings.
        await settings.SaveSettingAsync(s);
        if (string.IsNullOrEmpty(s.CompanyId))
            Assert.Null((await sp.GetRequiredService<IBexioAccountingService>().TestConnectionAsync(0)).Message);
        return 0;
    });

    /// <summary>Places an order of 2 × 54.05 CHF through the host; exported: queued and uploaded by the work behind the licence check</summary>
    private async Task<Order> PlaceOrderAsync(bool exported = false)
    {
        // The order is 2 × 54.05, so its invoice total is 108.10 CHF, the value several tests look
        // for.
        var response = await ShopHost.PostFormAsync(_client, "/Admin/Order/Create", new Dictionary<string, string>
        {
            ["Email"] = "anna@example.ch", ["FirstName"] = "Anna", ["LastName"] = "Meier", ["Address1"] = "Marktgasse 5", ["ZipPostalCode"] = "3011", ["City"] = "Bern", ["CountryId"] = "1",
            ["Items[0].Name"] = "Teapot", ["Items[0].Sku"] = "TEA-1", ["Items[0].Quantity"] = "2", ["Items[0].UnitPriceInclTax"] = "54.05", ["Items[0].TaxRate"] = "8.1", ["PaymentMethodSystemName"] = "Payments.CheckMoneyOrder"
        });
        return await InScopeAsync(async sp =>
        {
            // The new order's id is the last segment of the redirect Location after creation.
            var order = await sp.GetRequiredService<IOrderService>().GetOrderByIdAsync(int.Parse(response.Headers.Location!.OriginalString.Split('/').Last()));
            if (!exported)
                return order;
            // The cast to the class is used to queue the order and run one store's export
            // directly, without a scheduled task.
            var service = (BexioAccountingService)sp.GetRequiredService<IBexioAccountingService>();
            // (1, 0) means one order queued and none already known.
            Assert.Equal((1, 0), await service.QueueOrdersAsync([order.Id], UploadSource.Manual));
            var result = new BexioRunResult();
            await service.ExportOrdersPerStoreAsync((await sp.GetRequiredService<IStoreService>().GetAllStoresAsync()).First(), result, true);
            // An empty error list means the export produced a sync row with an invoice.
            Assert.Empty(result.Errors);
            return order;
        });
    }

    private Task<BexioOrderSync> RowAsync(int orderId) => InScopeAsync(sp => sp.GetRequiredService<IBexioOrderSyncService>().GetByOrderIdAsync(orderId));

    private Task<BexioRefundSync> AddRefundAsync(Order order, int creditInvoiceId = 0) => InScopeAsync(async sp =>
    {
        var refund = new BexioRefundSync { OrderId = order.Id, StoreId = order.StoreId, RefundType = BexioRefundType.Partial, Status = BexioRefundStatus.Pending, Amount = 10m,
            CreditInvoiceId = creditInvoiceId, CompanyId = "1", CreditInvoiceStatusId = creditInvoiceId > 0 ? 8 : 0, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow };
        await sp.GetRequiredService<IBexioOrderSyncService>().InsertRefundAsync(refund);
        return refund;
    });

    /// <summary>
    /// Every sync action answers with JSON, so the body is parsed and returned whole.
    /// </summary>
    private async Task<JsonNode> PostAsync(string action, params (string, string)[] form)
    {
        var response = await ShopHost.PostFormAsync(_client, Sync + action, form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    private Task<string> PageAsync(string url) => _client.GetStringAsync(url);

    [Fact]
    public async Task Monitor_lists_rows_with_their_texts_dates_and_links_and_filters_them()
    {
        // The first order gets a row and a refund and is then marked Failed; the second order only
        // gets a Pending row from a bulk source.
        var failed = await PlaceOrderAsync(exported: true);
        await AddRefundAsync(failed);
        var pending = await PlaceOrderAsync();
        var row = await RowAsync(failed.Id);
        row.Status = BexioSyncStatus.Failed;
        await InScopeAsync(async sp => { var sync = sp.GetRequiredService<IBexioOrderSyncService>(); await sync.UpdateAsync(row); return await sync.GetOrCreateAsync(pending, BexioSyncStatus.Pending, UploadSource.Bulk); });

        Assert.Contains("name=\"InvoiceText\"", await PageAsync(Sync + "List"));
        // Each search posts paging fields and then the filters; PaymentStatusId -1 goes with the
        // filters that should not narrow by payment status.
        async Task<JsonArray> SearchAsync(params (string, string)[] filter) => (await PostAsync("SyncList", [("Start", "0"), ("Length", "100"), .. filter]))["Data"]!.AsArray();

        var grid = await SearchAsync(("StatusId", "4"), ("PaymentStatusId", "-1"));
        Assert.All(grid, r => Assert.Equal("Failed", (string)r!["Status"]!));
        // The row shows the order number, an open payment status, 2 × 54.05 = 108.10 CHF, a link
        // to the invoice in Bexio and a summary of the 10.00 partial refund.
        var model = grid.Single(r => (int)r!["OrderId"]! == failed.Id)!;
        Assert.Equal((failed.CustomOrderNumber, "Open", "108.10 CHF", BexioAccountingDefaults.GetInvoiceUrl(row.InvoiceId), "Partial 10.00: Pending"),
            ((string)model["CustomOrderNumber"], (string)model["PaymentStatus"], (string)model["InvoiceTotal"], (string)model["OpenInBexioUrl"], (string)model["RefundsSummary"]));
        // UpdatedOn is shown in admin time, so it must equal the UTC value plus nine hours, within
        // one second.
        Assert.Equal(row.UpdatedOnUtc.AddHours(9), (DateTime)model["UpdatedOn"]!, TimeSpan.FromSeconds(1));
        Assert.Equal(pending.Id, (int)(await SearchAsync(("OrderId", pending.Id.ToString()), ("PaymentStatusId", "-1"))).Single()!["OrderId"]!);
        Assert.Equal(failed.Id, (int)(await SearchAsync(("InvoiceText", row.InvoiceNumber), ("PaymentStatusId", "-1"))).Single()!["OrderId"]!);
        // Filtering on payment status 4 drops the failed order, whose payment is open.
        Assert.DoesNotContain(await SearchAsync(("PaymentStatusId", "4")), r => (int)r!["OrderId"]! == failed.Id);
    }

    [Theory]
    [InlineData("ExportOrder", false)]
    [InlineData("CreatePayment", false)]
    [InlineData("SendDocument", false)]
    [InlineData("SendRefund", true)]
    public async Task Guarded_buttons_answer_with_the_licence_message(string action, bool refund)
    {
        // ExportOrder needs an order without a row, while the other buttons need an exported
        // order; SendRefund takes a refund id instead of an order id.
        var order = await PlaceOrderAsync(exported: action != "ExportOrder");
        var id = refund ? (await AddRefundAsync(order)).Id : order.Id;
        var licence = await InScopeAsync(sp => sp.GetRequiredService<TestDataPlugin>().GetMessageAboutLicenceAsync());

        Assert.False((bool)(await PostAsync(action, (refund ? "refundId" : "orderId", id.ToString())))["Result"]!);
        Assert.Contains(licence, await PageAsync("/Admin"));
        // The licence message must not be empty, or the Contains check on the admin page would
        // pass trivially.
        Assert.NotEmpty(licence);
    }

    [Fact]
    public async Task Invoice_refreshes_from_bexio_and_invoice_and_credit_note_download_as_pdf_else_back_to_the_order_pages()
    {
        var order = await PlaceOrderAsync(exported: true);
        var row = await RowAsync(order.Id);
        // The refund uses the invoice's id as its credit invoice, so its download has a document
        // on the server.
        var refund = await AddRefundAsync(order, row.InvoiceId);
        var other = await PlaceOrderAsync();
        // A payment of 108.10 on the server covers the whole invoice, so refreshing must mark the
        // invoice and the shop order as paid.
        BexioServer.Store.CreatePayment(row.InvoiceId, new JsonObject { ["date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["value"] = "108.10", ["bank_account_id"] = 1 });

        Assert.True((bool)(await PostAsync("RefreshStatus", ("orderId", order.Id.ToString())))["Result"]!);
        Assert.Equal((int)BexioInvoiceStatus.Paid, (await RowAsync(order.Id)).InvoiceStatusId);
        Assert.Equal(Nop.Core.Domain.Payments.PaymentStatus.Paid, (await InScopeAsync(sp => sp.GetRequiredService<IOrderService>().GetOrderByIdAsync(order.Id))).PaymentStatus);
        foreach (var url in new[] { $"DownloadInvoice?orderId={order.Id}", $"DownloadCreditInvoice?refundId={refund.Id}" })
        {
            var response = await _client.GetAsync(Sync + url);
            Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
            // Each download is a PDF, checked by its content type and its leading "%PDF" bytes.
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(await response.Content.ReadAsByteArrayAsync()));
        }
        // An order without a row redirects to its own edit page, and an unknown refund id
        // redirects to the order list.
        Assert.Equal($"/Admin/Order/Edit/{other.Id}", (await _client.GetAsync(Sync + $"DownloadInvoice?orderId={other.Id}")).Headers.Location!.OriginalString);
        Assert.Equal("/Admin/Order/List", (await _client.GetAsync(Sync + "DownloadCreditInvoice?refundId=424242")).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Orders_are_queued_by_date_range_and_selection_rows_retried_and_a_reversed_range_refused()
    {
        var order = await PlaceOrderAsync();
        async Task<string> MessageAsync(string action, params (string, string)[] form) => (string)(await PostAsync(action, form))["Message"]!;
        string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

        // From tomorrow to yesterday is a reversed range and is refused; yesterday to tomorrow
        // catches the new order and queues it as a bulk upload.
        Assert.Equal("Invalid date range.", await MessageAsync("QueueMissing", ("storeId", "0"), ("from", Day(1)), ("to", Day(-1))));
        Assert.Equal("1 queued, 0 already known.", await MessageAsync("QueueMissing", ("storeId", "0"), ("from", Day(-1)), ("to", Day(1))));
        Assert.Equal((BexioSyncStatus.Pending, UploadSource.Bulk), ((await RowAsync(order.Id)).Status, (await RowAsync(order.Id)).LastSource));
        Assert.Equal("No orders selected.", await MessageAsync("QueueSelected", ("selectedIds", "")));
        // The unknown id 424242 is counted as skipped.
        Assert.Equal("1 queued, 1 skipped.", await MessageAsync("QueueSelected", ("selectedIds", $"{order.Id},424242")));
        Assert.Equal("No rows selected.", await MessageAsync("RetrySelected"));
        // RetrySelected takes sync row ids, not order ids.
        Assert.Equal("1 queued, 0 skipped.", await MessageAsync("RetrySelected", ("selectedIds", (await RowAsync(order.Id)).Id.ToString())));
    }

    [Fact]
    public async Task Order_pages_show_the_sync_row_its_refunds_and_buttons()
    {
        var exported = await PlaceOrderAsync(exported: true);
        await AddRefundAsync(exported);
        var row = await RowAsync(exported.Id);
        var fresh = await PlaceOrderAsync();

        var page = await PageAsync($"/Admin/Order/Edit/{exported.Id}");
        // An exported order shows its invoice, total, status, refund and buttons, and links to its
        // log entries filtered by order id.
        foreach (var text in new[] { row.InvoiceNumber, "108.10 CHF", "Uploaded", "10.00", "SendRefund", "RefreshStatus", $"DownloadInvoice?orderId={exported.Id}", $"BexioAccountingLog/List?orderId={exported.Id}" })
            Assert.Contains(text, page);
        Assert.DoesNotContain("ExportOrder", page);
        //the buttons zone and the block each offer the export of an order without a row
        Assert.Equal(3, (await PageAsync($"/Admin/Order/Edit/{fresh.Id}")).Split($"ExportOrder', {{ orderId: {fresh.Id} }}").Length);
        Assert.Contains(Sync + "QueueSelected", await PageAsync("/Admin/Order/List"));
    }

    [Theory]
    [InlineData(false, false, false)]
    [InlineData(false, true, true)]
    public async Task Block_is_hidden_when_the_plugin_is_off_and_the_order_has_no_row(bool enabled, bool exported, bool shown)
    {
        // The order is placed while the plugin is on, and only then is it turned off; with it off,
        // the block shows only for the order that has a sync row.
        var order = await PlaceOrderAsync(exported);
        await SetupAsync(enabled);

        Assert.Equal(shown, (await PageAsync($"/Admin/Order/Edit/{order.Id}")).Contains("<legend>Bexio</legend>"));
    }

    /// <summary>
    /// A work context whose current vendor always has id 1, so the admin treats the request as made
    /// by a vendor.
    /// </summary>
    private class VendorWorkContext(IRepository<Customer> customers) : WebWorkContext(customers)
    {
        public override Task<Vendor> GetCurrentVendorAsync() => Task.FromResult(new Vendor { Id = 1 });
    }

    [Fact]
    public async Task Vendor_sees_no_block_and_is_refused_the_buttons()
    {
        var order = await PlaceOrderAsync(exported: true);
        // The derived host replaces IWorkContext with the vendor context, and its own client sends
        // the requests.
        using var vendorHost = _host.WithWebHostBuilder(builder => builder.ConfigureTestServices(services => services.AddScoped<IWorkContext, VendorWorkContext>()));
        using var client = vendorHost.CreateClient();

        Assert.DoesNotContain("<legend>Bexio</legend>", await client.GetStringAsync($"/Admin/Order/Edit/{order.Id}"));
        // The vendor gets neither the Bexio block nor an accepted RefreshStatus, which answers
        // with Result false.
        var response = await ShopHost.PostFormAsync(client, Sync + "RefreshStatus", [new("orderId", order.Id.ToString())]);
        Assert.False((bool)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["Result"]!);
    }
}
