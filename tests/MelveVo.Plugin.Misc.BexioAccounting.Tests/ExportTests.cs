/*
 * Runs the export for the first store against BexioServer and checks what the sync record and the
 * server's invoices, payments and mails end up as. The constructor installs the plug-in, and
 * ConfigureAsync saves the settings and checks the connection. PlaceOrderAsync places and pays an
 * order through the host's order processing, and RunAsync then calls ExportOrdersPerStoreAsync
 * directly. Refunds and cancellations go through the host first and are then handed to the
 * service's handlers by hand, and a later run acts on what they queued. Retries are brought
 * forward by moving NextAttemptOnUtc into the past and saving the row.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using BexioApi;
using MelveVo.Plugin.Misc.BexioAccounting.Api;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.BexioAccounting.Tests;

/// <summary>The export pipeline against the Bexio stand-in, begun behind the licence check (ExportOrdersAsync → ExportOrdersPerStoreAsync)</summary>
public class ExportTests : IDisposable
{
    private readonly PluginServices _env = new();

    /// <summary>
    /// xUnit constructors cannot be async, so the install is waited on synchronously before each
    /// test.
    /// </summary>
    public ExportTests() => _env.InstallPluginAsync().GetAwaiter().GetResult();

    public void Dispose() => _env.Dispose();

    /// <summary>
    /// The cast ties these tests to BexioAccountingService being the registered implementation; any
    /// other implementation would throw InvalidCastException here.
    /// </summary>
    private BexioAccountingService Service => (BexioAccountingService)_env.Get<IBexioAccountingService>();
    private IBexioOrderSyncService Sync => _env.Get<IBexioOrderSyncService>();
    private IOrderProcessingService Processing => _env.Get<IOrderProcessingService>();

    /// <summary>Saves the settings as the configuration page does (company data of the stand-in), then connects by the service's test</summary>
    private async Task ConfigureAsync(Action<BexioAccountingSettings> change = null)
    {
        var settingService = _env.Get<ISettingService>();
        var settings = await settingService.LoadSettingAsync<BexioAccountingSettings>();
        settings.Enabled = true;
        settings.ConnectionMode = ConnectionMode.PersonalAccessToken;
        settings.AccessToken = BexioServer.Token;
        (settings.SalesAccountId, settings.ShippingAccountId, settings.RoundingAccountId) = (150, 150, 152);
        (settings.StandardTaxId, settings.ReducedTaxId, settings.SpecialTaxId, settings.ZeroTaxId) = (28, 29, 30, 32);
        (settings.UnitId, settings.InvoiceBankAccountId, settings.DefaultPaymentBankAccountId) = (1, 1, 1);
        // change runs after the base values, so a test can override any of them before they are
        // saved.
        change?.Invoke(settings);
        await settingService.SaveSettingAsync(settings);
        // The connection test runs only after saving, and a null Message counts as success.
        Assert.Null((await Service.TestConnectionAsync(0)).Message);
    }

    /// <summary>Places an order of 2 × 54.05 CHF incl. 8.1 % VAT (108.10, less an order discount) through the host and marks it paid</summary>
    private async Task<Order> PlaceOrderAsync(decimal orderDiscount = 0)
    {
        var customer = new Customer { CustomerGuid = Guid.NewGuid(), Email = "anna@example.ch", FirstName = "Anna", LastName = "Meier", Active = true, CreatedOnUtc = DateTime.UtcNow };
        await _env.Get<IRepository<Customer>>().InsertAsync(customer);
        var address = new Address { FirstName = "Anna", LastName = "Meier", Email = "anna@example.ch", CountryId = 1, City = "Bern", Address1 = "Marktgasse 5", ZipPostalCode = "3011", CreatedOnUtc = DateTime.UtcNow };
        await _env.Get<IRepository<Address>>().InsertAsync(address);
        var product = new Product { Name = "Teapot", Sku = "TEA-1", Price = 54.05m, Published = true };
        await _env.Get<IRepository<Product>>().InsertAsync(product);
        // Each unit is priced at 54.05 including tax and 50 excluding it, so 2 units give 108.10
        // and 100.
        var order = await Processing.PlaceOrderAsync(
            new Order { CustomerId = customer.Id, BillingAddressId = address.Id, PaymentMethodSystemName = "Payments.CheckMoneyOrder", OrderDiscount = orderDiscount },
            [new OrderItem { ProductId = product.Id, Quantity = 2, UnitPriceInclTax = 54.05m, UnitPriceExclTax = 50m, PriceInclTax = 108.10m, PriceExclTax = 100m }]);
        // Marking the order paid matters, because the payment step only picks up invoices of paid
        // orders.
        await Processing.MarkOrderAsPaidAsync(order);
        return order;
    }

    private async Task<BexioRunResult> RunAsync(BexioAccountingService service = null)
    {
        var result = new BexioRunResult();
        // Only the first store is exported; a caller may pass its own service instance, for
        // example one built with a different HTTP client.
        await (service ?? Service).ExportOrdersPerStoreAsync((await _env.Get<IStoreService>().GetAllStoresAsync()).First(), result, true);
        return result;
    }

    /// <summary>The stand-in's invoice, null once deleted</summary>
    private static JsonObject Invoice(int id) => BexioServer.Store.Invoices.SingleOrDefault(invoice => (int)invoice["id"]! == id);

    [Theory]
    [InlineData(null, 1, null, 0, "108.10")]
    [InlineData("service:4", null, 4, 0, "108.10")]
    [InlineData(null, 1, null, 8.10, "100.00")] // order discount as a document discount
    public async Task Paid_order_becomes_an_issued_invoice_with_its_total_and_a_payment_on_the_mapped_account(string mapping, int? bankId, int? serviceId,
        decimal orderDiscount, string total)
    {
        // DocumentDiscount turns the order discount of the third case into a discount on the
        // invoice: 108.10 less 8.10 gives a total of 100.00.
        await ConfigureAsync(s => s.DiscountMode = DiscountMode.DocumentDiscount);
        // Without a mapping, the payment goes to DefaultPaymentBankAccountId 1. The mapping
        // "service:4", stored under the prefix plus the payment method name, sends it to payment
        // service 4 with no bank account.
        if (mapping != null)
            await _env.Get<ISettingService>().SetSettingAsync(BexioAccountingDefaults.PaymentAccountSettingPrefix + "Payments.CheckMoneyOrder", mapping);
        var order = await PlaceOrderAsync(orderDiscount);

        var result = await RunAsync();

        Assert.Empty(result.Errors);
        var record = await Sync.GetByOrderIdAsync(order.Id);
        // total is parsed with the invariant culture so that "108.10" reads the same on any
        // machine.
        Assert.Equal((BexioSyncStatus.Uploaded, 1, decimal.Parse(total, CultureInfo.InvariantCulture)), (record.Status, result.PaymentsCreated, record.InvoiceTotal));
        var invoice = Invoice(record.InvoiceId);
        Assert.Equal((total, 9), ((string)invoice["total"], BexioStore.Int(invoice["kb_item_status_id"])));
        var payment = BexioServer.Store.Payments.Single(p => (int)p["id"]! == record.PaymentId);
        Assert.Equal((total, bankId, serviceId), ((string)payment["value"], BexioStore.Int(payment["bank_account_id"]), BexioStore.Int(payment["payment_service_id"])));
    }

    [Fact]
    public async Task Failing_upload_is_retried_after_the_first_delay_and_abandoned_after_the_last_attempt()
    {
        // Pointing every upload at contact 99999 makes the upload fail here, and only two attempts
        // are allowed.
        await ConfigureAsync(s => { s.ContactMode = ContactMode.SingleContact; s.SingleContactId = 99999; s.MaxUploadAttempts = 2; });
        var order = await PlaceOrderAsync();

        await RunAsync();
        var record = await Sync.GetByOrderIdAsync(order.Id);
        Assert.Equal((BexioSyncStatus.RetryPending, 1), (record.Status, record.Attempts));
        // The next attempt lies one first retry delay from now, with a minute of slack for the
        // time the run took.
        Assert.InRange(record.NextAttemptOnUtc!.Value - DateTime.UtcNow, BexioAccountingDefaults.RetryDelays[0] - TimeSpan.FromMinutes(1), BexioAccountingDefaults.RetryDelays[0]);
        // Running again at once processes nothing, because the retry time has not come.
        Assert.Equal(0, (await RunAsync()).Processed);

        record.NextAttemptOnUtc = DateTime.UtcNow.AddSeconds(-1);
        await Sync.UpdateAsync(record);
        await RunAsync();
        record = await Sync.GetByOrderIdAsync(order.Id);
        // The second failure reaches MaxUploadAttempts 2, so the record is abandoned and has no
        // next attempt.
        Assert.Equal((BexioSyncStatus.Abandoned, 2, null), (record.Status, record.Attempts, record.NextAttemptOnUtc));
    }

    [Theory]
    [InlineData("refund", 108.10, true, BexioRefundStatus.Created, BexioSyncStatus.Voided, 19)]
    [InlineData("cancel", 0, true, BexioRefundStatus.Created, BexioSyncStatus.Voided, 19)]
    [InlineData("refund", 20, true, BexioRefundStatus.Manual, BexioSyncStatus.Uploaded, 8)]
    [InlineData("refund", 108.10, false, BexioRefundStatus.Created, BexioSyncStatus.Voided, 0)]
    public async Task Refund_or_cancellation_cancels_the_open_invoice_deletes_a_draft_or_is_recorded_for_manual_credit(string action, decimal amount,
        bool issue, BexioRefundStatus refundStatus, BexioSyncStatus syncStatus, int invoiceStatus)
    {
        // Payments are off, so the invoice stays open. issue decides whether the invoice is issued
        // or left as a draft.
        await ConfigureAsync(s => { s.CreatePayments = false; s.IssueInvoices = issue; });
        var order = await PlaceOrderAsync();
        await RunAsync();

        // The host's own processing runs first, then the plug-in's handler is called with the same
        // order and amount. The run after that acts on the queued refund row.
        if (action == "cancel")
        {
            await Processing.CancelOrderAsync(order);
            await Service.HandleOrderCancelledAsync(order);
        }
        else
        {
            await Processing.PartiallyRefundAsync(order, amount);
            await Service.HandleOrderRefundedAsync(order, amount);
        }
        await RunAsync();

        var record = await Sync.GetByOrderIdAsync(order.Id);
        var refund = (await Sync.GetRefundsByOrderIdAsync(order.Id)).Single();
        // 0 marks an invoice that the server no longer holds, as in the case where the draft was
        // deleted.
        var bexioStatus = Invoice(record.InvoiceId) is { } invoice ? BexioStore.Int(invoice["kb_item_status_id"]) : 0;
        // A full refund or a cancellation voids the sync. A partial refund of 20 is left Manual
        // with the record still Uploaded, and each case leaves its own invoice status id.
        Assert.Equal((refundStatus, syncStatus, invoiceStatus), (refund.Status, record.Status, bexioStatus));
    }

    /// <summary>Refuses every issue call as Bexio does an expired token (401) and passes the rest to the stand-in</summary>
    private sealed class IssueRefused() : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            request.RequestUri!.AbsolutePath.EndsWith("/issue")
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized) { Content = new StringContent("{\"message\":\"Token expired.\"}") })
                : base.SendAsync(request, cancellationToken);
    }

    [Fact]
    public async Task Known_credit_invoice_left_a_draft_by_a_connection_problem_is_issued_at_a_later_run()
    {
        await ConfigureAsync(s => s.CreatePayments = false);
        var order = await PlaceOrderAsync();
        await RunAsync();
        // Without further steps, a partial refund of 20 would end as Manual.
        await Processing.PartiallyRefundAsync(order, 20);
        await Service.HandleOrderRefundedAsync(order, 20);
        var connection = new BexioConnection { Mode = ConnectionMode.PersonalAccessToken, AccessToken = BexioServer.Token, CompanyId = "1" };
        // A credit invoice for -20 is created as a draft straight through the HTTP client, and its
        // id is stored on the refund row. This gives the refund a known credit invoice that has
        // not been issued yet.
        var draft = await _env.Get<BexioHttpClient>().CreateInvoiceAsync(connection, new BexioInvoice
        {
            ContactId = (await Sync.GetByOrderIdAsync(order.Id)).ContactId, MwstType = 0, Title = "Gutschrift",
            Positions = [new BexioPosition { Type = "KbPositionCustom", Amount = 1, UnitPrice = -20m, TaxId = 28, Text = "Erstattung" }]
        });
        var refund = (await Sync.GetRefundsByOrderIdAsync(order.Id)).Single();
        refund.CreditInvoiceId = draft.Data.Id!.Value;
        await Sync.UpdateRefundAsync(refund);

        var sp = _env.Scope.ServiceProvider;
        // ActivatorUtilities fills the remaining constructor arguments from the scope, so only the
        // HTTP client differs. The client's handler answers every issue call with 401.
        await RunAsync(ActivatorUtilities.CreateInstance<BexioAccountingService>(sp, ActivatorUtilities.CreateInstance<BexioHttpClient>(sp, new HttpClient(new IssueRefused()))));

        refund = (await Sync.GetRefundsByOrderIdAsync(order.Id)).Single();
        // After the refused issue, the refund is back to Pending, its credit invoice keeps its
        // earlier status, and a retry is scheduled in the future.
        Assert.Equal((BexioRefundStatus.Pending, 7), (refund.Status, BexioStore.Int(Invoice(refund.CreditInvoiceId)["kb_item_status_id"])));
        Assert.True(refund.NextAttemptOnUtc > DateTime.UtcNow);
        // Once the retry time is moved into the past, the normal service issues the same credit
        // invoice, and the refund becomes Created.
        refund.NextAttemptOnUtc = DateTime.UtcNow.AddSeconds(-1);
        await Sync.UpdateRefundAsync(refund);
        await RunAsync();
        refund = (await Sync.GetRefundsByOrderIdAsync(order.Id)).Single();
        Assert.Equal((BexioRefundStatus.Created, 8), (refund.Status, BexioStore.Int(Invoice(refund.CreditInvoiceId)["kb_item_status_id"])));
    }

    [Theory]
    [InlineData(InvoiceEmailMode.NopMessageTemplate)]
    [InlineData(InvoiceEmailMode.BexioSend)]
    public async Task Document_is_sent_as_configured_and_marked_sent(InvoiceEmailMode mode)
    {
        await ConfigureAsync(s => s.InvoiceEmailMode = mode);
        var order = await PlaceOrderAsync();

        var result = await RunAsync();

        var record = await Sync.GetByOrderIdAsync(order.Id);
        // In both modes exactly one document counts as sent, and the record is marked Sent, both
        // locally and in Bexio.
        Assert.Equal((1, BexioDocumentStatus.Sent, true), (result.DocumentsSent, record.DocumentStatus, record.MarkedSentInBexio));
        // Both modes also add an order note that is visible to the customer and carries a
        // download.
        Assert.Contains(await _env.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id), note => note.DownloadId > 0 && note.DisplayToCustomer);
        // BexioSend leaves a server mail tied to the invoice and sent to the customer's address.
        // The message-template mode leaves exactly one queued email with a PDF attachment file on
        // disk.
        if (mode == InvoiceEmailMode.BexioSend)
            Assert.Contains(BexioServer.Store.SentMails, mail => (int)mail["kb_invoice_id"]! == record.InvoiceId && (string)mail["recipient_email"] == "anna@example.ch");
        else
            Assert.True(_env.Get<IRepository<QueuedEmail>>().Table.ToList().Single() is { To: "anna@example.ch" } email && File.Exists(email.AttachmentFilePath) && email.AttachmentFileName.EndsWith(".pdf"));
    }
}
