/*
 * Runs the plug-in inside a full shop host (ShopHost) whose SQLite database lives in host.Folder.
 * The tests cover install on the first start and no reinstall when a second host opens the same
 * folder, the order-placed event, and the order page buttons that queue sync and refund rows. They
 * also cover the scheduled task, the admin links, uninstall and reinstall, the one-time version
 * update at start-up and the system warnings page. Each test builds its own host, reads and
 * changes state through new scopes and posts forms through the host's HTTP client.
 * InstalledPartsAsync gathers seven install markers into one tuple so the install, reinstall and
 * update tests compare the same set.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Logger;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Misc.BexioAccounting.Tests;

/// <summary>The plug-in in the stand-in shop host: install, events, task, menu, warnings, uninstall and update.</summary>
public class HostTests
{
    private static T Get<T>(IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Loads the whole settings object, applies the change and saves it all back.
    /// </summary>
    private static async Task ChangeSettingsAsync(IServiceScope scope, Action<BexioAccountingSettings> change)
    {
        var settingService = Get<ISettingService>(scope);
        var settings = await settingService.LoadSettingAsync<BexioAccountingSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
    }

    /// <summary>What install adds: plug-in tables, settings, a text, the invoice template (under the name the send code reads), widget, task, log folder</summary>
    private static async Task<(string Tables, bool Settings, bool Text, bool Template, bool Widget, int TaskSeconds, bool LogFolder)> InstalledPartsAsync(ShopHost host)
    {
        using var scope = host.CreateScope();
        // With pooling off, disposing the connection closes the database file instead of keeping
        // it open in a pool.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(host.Folder, "nop.db")};Pooling=False");
        connection.Open();
        // group_concat gives a comma list comparable with AllTables. When no plug-in table exists
        // it returns NULL, which becomes an empty string.
        using var command = new SqliteCommand("SELECT group_concat(name) FROM (SELECT name FROM sqlite_master WHERE type = 'table' AND name LIKE 'Bexio%' ORDER BY name)", connection);
        var settingService = Get<ISettingService>(scope);
        // Settings count as installed only when the stored version reads 101, and TaskSeconds is 0
        // when no task of the type exists.
        return ((command.ExecuteScalar() as string) ?? string.Empty,
            await settingService.GetSettingByKeyAsync<int>("BexioAccountingSettings.Version") == 101,
            await Get<ILocalizationService>(scope).GetResourceAsync("MelveVo.BexioAccounting.Admin.Menu.Root") == "Bexio Accounting",
            (await Get<IMessageTemplateService>(scope).GetMessageTemplatesByNameAsync(BexioAccountingDefaults.InvoiceEmailTemplateName, 1)).Any(),
            (await settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames.Contains(PluginLog.SystemName),
            (await Get<IScheduleTaskService>(scope).GetTaskByTypeAsync(BexioAccountingDefaults.TaskType))?.Seconds ?? 0,
            Directory.Exists(Path.Combine(host.Folder, "Plugins", PluginLog.SystemName, "Logs")));
    }

    /// <summary>
    /// The five plug-in tables in name order, comma-joined as InstalledPartsAsync returns them.
    /// </summary>
    private const string AllTables = "BexioLog,BexioOrderSync,BexioRefundSync,BexioState,BexioTaxMapping";

    [Fact]
    public async Task First_start_installs_the_plugin_and_a_second_start_on_the_same_database_does_not()
    {
        string folder;
        using (var host = new ShopHost())
        {
            folder = host.Folder;
            // Install leaves the log folder absent; it only appears once something is logged, as
            // the uninstall test shows.
            Assert.Equal((AllTables, true, true, true, true, 600, false), await InstalledPartsAsync(host));
            using var scope = host.CreateScope();
            // The Manual trigger acts as a marker. The second host reads it back and finds a
            // single task row, so the restart kept the settings and added no second task.
            await ChangeSettingsAsync(scope, s => s.ExportTrigger = ExportTrigger.Manual);
        }

        using var second = new ShopHost(folder);
        using var secondScope = second.CreateScope();
        Assert.Equal(ExportTrigger.Manual, (await Get<ISettingService>(secondScope).LoadSettingAsync<BexioAccountingSettings>()).ExportTrigger);
        Assert.Single(await Get<IRepository<ScheduleTask>>(secondScope).GetAllAsync(query => query.Where(task => task.Type == BexioAccountingDefaults.TaskType)));
    }

    /// <summary>Connects the store with the given trigger, then places an order through the host's order form</summary>
    private static async Task ConnectAndPlaceOrderAsync(ShopHost host, HttpClient client, ExportTrigger trigger)
    {
        int countryId;
        using (var scope = host.CreateScope())
        {
            // The server token and a sales account are enough to connect. SyncRefunds and
            // VoidCancelledOrders are turned on so that refunds and cancellations queue rows.
            await ChangeSettingsAsync(scope, s => { s.AccessToken = BexioServer.Token; s.SalesAccountId = 1; s.ExportTrigger = trigger; s.SyncRefunds = s.VoidCancelledOrders = true; });
            // The third item of the connection test result is null when the test found no problem.
            Assert.Null((await Get<IBexioAccountingService>(scope).TestConnectionAsync(0)).Item3);
            countryId = (await Get<ICountryService>(scope).GetAllCountriesAsync()).First().Id;
        }

        // The form places 2 × 10.81 including 8.1 % tax with no shipping, billed to the first
        // country.
        await ShopHost.PostFormAsync(client, "/Admin/Order/Create", new Dictionary<string, string>
        {
            ["Email"] = "anna@example.com", ["FirstName"] = "Anna", ["LastName"] = "Muster", ["Address1"] = "Weg 1", ["ZipPostalCode"] = "8000",
            ["City"] = "Zürich", ["CountryId"] = countryId.ToString(), ["Items[0].Name"] = "Tea", ["Items[0].Sku"] = "TEA", ["Items[0].Quantity"] = "2",
            ["Items[0].UnitPriceInclTax"] = "10.81", ["Items[0].TaxRate"] = "8.1", ["ShippingInclTax"] = "0", ["PaymentMethodSystemName"] = "Payments.Manual"
        });
    }

    [Fact]
    public async Task Placing_an_order_queues_it_through_the_event_consumer()
    {
        using var host = new ShopHost();
        await ConnectAndPlaceOrderAsync(host, host.CreateClient(), ExportTrigger.OrderPlaced);

        using var check = host.CreateScope();
        var order = Assert.Single(await Get<IRepository<Order>>(check).GetAllAsync(query => query));
        var row = await Get<IBexioOrderSyncService>(check).GetByOrderIdAsync(order.Id);
        // With the OrderPlaced trigger, the order-placed event alone queues a Pending row with
        // source Event.
        Assert.Equal((BexioSyncStatus.Pending, UploadSource.Event), (row.Status, row.LastSource));
    }

    [Fact]
    public async Task Order_page_buttons_queue_the_paid_order_a_partial_refund_and_the_void_of_a_cancelled_order()
    {
        using var host = new ShopHost();
        var client = host.CreateClient();
        await ConnectAndPlaceOrderAsync(host, client, ExportTrigger.OrderPaid);
        using var scope = host.CreateScope();
        var order = Assert.Single(await Get<IRepository<Order>>(scope).GetAllAsync(query => query));
        var syncService = Get<IBexioOrderSyncService>(scope);
        // With the OrderPaid trigger, placing the order queues nothing yet.
        Assert.Null(await syncService.GetByOrderIdAsync(order.Id));

        Task<HttpResponseMessage> pressAsync(string operation, string amount = "0") =>
            ShopHost.PostFormAsync(client, $"/Admin/Order/Edit/{order.Id}", new Dictionary<string, string> { ["operation"] = operation, ["amount"] = amount });
        await pressAsync("paid");
        var row = await syncService.GetByOrderIdAsync(order.Id);
        Assert.Equal((BexioSyncStatus.Pending, UploadSource.Event), (row.Status, row.LastSource));

        //as the export leaves an uploaded invoice
        row.Status = BexioSyncStatus.Uploaded;
        row.InvoiceId = 1;
        await syncService.UpdateAsync(row);
        await pressAsync("refund", "5");
        await pressAsync("cancel");

        // Sorting by Id puts the rows in queue order: the partial refund of 5 first, then the void
        // for the whole order total that the cancel button queued.
        var refunds = (await syncService.GetRefundsByOrderIdAsync(order.Id)).OrderBy(refund => refund.Id).Select(refund => (refund.RefundType, refund.Status, refund.Amount));
        Assert.Equal(new[] { (BexioRefundType.Partial, BexioRefundStatus.Pending, 5m), (BexioRefundType.Void, BexioRefundStatus.Pending, order.OrderTotal) }, refunds);
    }

    /// <summary>
    /// Exposes TaskRunner's protected RunAsync so a test can run one task once without waiting for
    /// the scheduler.
    /// </summary>
    private class TaskRunnerOnce(IServiceProvider services) : TaskRunner(services)
    {
        public Task RunOnceAsync(ScheduleTask task) => RunAsync(task);
    }

    [Fact]
    public async Task Scheduled_task_runs_and_stops_at_the_licence_check_with_its_message_in_the_log()
    {
        using var host = new ShopHost();
        using var scope = host.CreateScope();
        var task = await Get<IScheduleTaskService>(scope).GetTaskByTypeAsync(BexioAccountingDefaults.TaskType);

        await new TaskRunnerOnce(host.Services).RunOnceAsync(task);

        var log = await Get<IRepository<Log>>(scope).GetAllAsync(query => query);
        // The run stops at the licence check and writes its message to the host log, yet the task
        // still records a successful run in LastSuccessUtc.
        Assert.Contains(log, entry => entry.ShortMessage.Contains("trial period of the Bexio Accounting plug-in has ended"));
        Assert.NotNull((await Get<IScheduleTaskService>(scope).GetTaskByTypeAsync(BexioAccountingDefaults.TaskType)).LastSuccessUtc);
    }

    [Fact]
    public async Task Configuration_link_and_admin_menu_entries_open_the_plugin_pages()
    {
        using var host = new ShopHost();
        // Redirects are not followed, so a redirect shows up as a status other than OK.
        var client = host.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var configure = Regex.Match(await client.GetStringAsync("/Admin/Plugin/List"), "href=\"([^\"]+)\">Configure").Groups[1].Value;
        var menu = Regex.Matches(await client.GetStringAsync("/Admin"), "href=\"(/Admin/Bexio[^\"]+)\"").Select(match => match.Groups[1].Value).ToList();

        // The plug-in list must link to the settings page, and the admin page must carry four menu
        // links under /Admin/Bexio.
        Assert.Equal((true, 4), (configure.EndsWith("/Admin/BexioAccountingSettings/Configure"), menu.Count));
        // All five pages, the configuration page plus the four menu entries, must answer with 200.
        foreach (var url in menu.Prepend(configure))
            Assert.True((await client.GetAsync(url)).StatusCode == HttpStatusCode.OK, url);
    }

    [Fact]
    public async Task Uninstall_removes_what_install_added_and_install_again_works()
    {
        using var host = new ShopHost();
        var client = host.CreateClient();
        using (var scope = host.CreateScope())
        {
            // Logging a message creates the log folder, so uninstall has a folder to remove.
            await Get<ZENDATRALogger>(scope).LogMessageAsync("debug");
            // A host setting set to 10 beforehand must still read 10 after uninstall.
            await Get<ISettingService>(scope).SetSettingAsync("OrderSettings.TaxDisplayType", 10);
        }
        Assert.True((await InstalledPartsAsync(host)).LogFolder);

        await ShopHost.PostFormAsync(client, "/Admin/Plugin/Uninstall", []);
        var parts = await InstalledPartsAsync(host);
        using (var scope = host.CreateScope())
            Assert.Equal(10, await Get<ISettingService>(scope).GetSettingByKeyAsync<int>("OrderSettings.TaxDisplayType"));
        Assert.DoesNotContain("BexioLog", parts.Tables);
        Assert.DoesNotContain("BexioTaxMapping", parts.Tables);
        Assert.DoesNotContain("BexioState", parts.Tables);
        // Settings, text, template, widget, task and log folder are all gone after uninstall.
        Assert.Equal((false, false, false, false, 0, false), (parts.Settings, parts.Text, parts.Template, parts.Widget, parts.TaskSeconds, parts.LogFolder));

        var page = await (await ShopHost.PostFormAsync(client, "/Admin/Plugin/Install", [])).Content.ReadAsStringAsync();
        Assert.Contains("The plugin has been installed", page);
        // Reinstalling through the admin page restores every marker, with the log folder absent
        // again.
        Assert.Equal((AllTables, true, true, true, true, 600, false), await InstalledPartsAsync(host));
    }

    [Fact]
    public async Task A_start_with_a_newer_plugin_version_updates_it_once()
    {
        const string menuText = "MelveVo.BexioAccounting.Admin.Menu.Root";
        string folder;
        using (var host = new ShopHost())
        {
            folder = host.Folder;
            using var scope = host.CreateScope();
            // Version 100, the host's version key set to "1.00" and the deleted menu text together
            // make the database look like an older install.
            await ChangeSettingsAsync(scope, s => s.Version = 100);
            await Get<ISettingService>(scope).SetSettingAsync(Get<PluginHost>(scope).VersionSettingKey, "1.00");
            await Get<ILocalizationService>(scope).DeleteLocaleResourcesAsync(menuText);
        }

        using (var second = new ShopHost(folder))
        {
            // The second start runs the update, which brings the menu text back along with the
            // other markers.
            Assert.Equal((AllTables, true, true, true, true, 600, false), await InstalledPartsAsync(second));
            using var scope = second.CreateScope();
            await Get<ILocalizationService>(scope).DeleteLocaleResourcesAsync(menuText);
        }

        using var third = new ShopHost(folder);
        // After the text is deleted again, a third start leaves it missing, showing that the
        // update runs only once.
        Assert.False((await InstalledPartsAsync(third)).Text);
    }

    [Theory]
    [InlineData(ConnectionMode.OAuth, 5, "warning")]
    [InlineData(ConnectionMode.OAuth, -1, "fail")]
    [InlineData(ConnectionMode.OAuth, 20, null)]
    [InlineData(ConnectionMode.PersonalAccessToken, 5, null)]
    public async Task System_warnings_show_the_licence_message_and_a_token_that_expires_within_10_days(ConnectionMode mode, int days, string? level)
    {
        using var host = new ShopHost();
        using (var scope = host.CreateScope())
            await ChangeSettingsAsync(scope, s => { s.ConnectionMode = mode; s.AccessToken = "token"; s.TokenExpiresOnUtc = DateTime.UtcNow.AddDays(days); });

        var page = await host.CreateClient().GetStringAsync("/Admin/Common/SystemWarning");

        Assert.Contains("MelveVo.BexioAccounting (module) The trial period", page);
        // The group captures the level from the "warning-..." class of each token warning line.
        var tokenWarnings = Regex.Matches(page, "class=\"warning-(\\w+)\">\\w+: MelveVo.BexioAccounting: ").Select(match => match.Groups[1].Value);
        Assert.Equal(level is null ? [] : [level], tokenWarnings);
    }
}
