/*
 * Tests the plug-in's data layer against the SQLite database that PluginServices provides. The
 * areas covered are schema migrations and rerunning them, the per-store state table with fallback
 * to store 0, order-sync and refund rows, the queries that pick due uploads, payments, documents
 * and refunds, the log's mode filter and retention, and tax-mapping resolution. xUnit builds a new
 * instance for each test, so each test gets its own PluginServices, which Dispose releases. Get
 * resolves from one shared scope, while Fresh resolves from a new scope, so reads can go through
 * other instances than the ones that wrote. Query opens its own connection on the same connection
 * string to see what actually landed in the tables.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using MelveVo.Plugin.Misc.BexioAccounting.Infrastructure;
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BexioAccounting.Tests;

public sealed class DataLayerTests : IDisposable
{
    private readonly PluginServices _services = new();
    /// <summary>
    /// _past and _future bracket the moment the test runs: five minutes back is already due, one
    /// hour ahead is not yet due. The NextAttemptOnUtc filters below are tested against both.
    /// </summary>
    private readonly DateTime _past = DateTime.UtcNow.AddMinutes(-5), _future = DateTime.UtcNow.AddHours(1);

    public void Dispose() => _services.Dispose();

    /// <summary>
    /// Each call creates a new child scope of the root provider, so the instance it returns is not
    /// the one Get hands out; tests use it to read back values that another instance wrote.
    /// </summary>
    private T Fresh<T>() => _services.Root.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Returns one string per row. A row with two or more columns gives "first: second" and any
    /// further columns are dropped; a single-column row gives just its value. For example, a
    /// sqlite_master row gives "BexioLog: CREATE TABLE ...".
    /// </summary>
    private List<string> Query(string sql)
    {
        using var connection = new SqliteConnection(_services.Get<DataSettings>().ConnectionString);
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(reader.FieldCount > 1 ? $"{reader[0]}: {reader[1]}" : $"{reader[0]}");
        return rows;
    }

    [Fact]
    public async Task Migrations_create_the_tables_and_indexes_and_run_again_without_harm()
    {
        // Only entries that carry SQL text are listed, so SQLite's automatic indexes, whose sql is
        // null, drop out. Ordering by name makes the before and after reads comparable row for
        // row.
        const string schemaSql = "SELECT name, sql FROM sqlite_master WHERE tbl_name LIKE 'Bexio%' AND sql IS NOT NULL ORDER BY name";
        var schema = Query(schemaSql);
        // Keeps the text before the first colon, which is the object name.
        var names = schema.Select(row => row[..row.IndexOf(':')]).ToList();
        // The five plug-in tables come out in name order; the index names are removed by the Bexio
        // prefix filter.
        Assert.Equal(["BexioLog", "BexioOrderSync", "BexioRefundSync", "BexioState", "BexioTaxMapping"], names.Where(name => name.StartsWith("Bexio")));
        Assert.Equal(12, names.Count(name => name.StartsWith("IX_")));
        Assert.Contains(schema, row => row.StartsWith("IX_ZENDATRA_BXO_OrderSync_OrderId: CREATE UNIQUE INDEX"));
        Assert.Contains(schema, row => row.StartsWith("IX_FNS_BXO_State_Name_StoreId: CREATE UNIQUE INDEX"));

        // A state value written before the rerun must still be readable afterwards, which shows
        // that rerunning the migrations leaves existing data in place.
        await _services.Get<IBexioStateService>().SetValueAsync("kept", 5, 0);
        // With VersionInfo emptied, the migration runner sees no applied versions, so the next
        // call really reruns every migration against tables that already exist.
        Query("DELETE FROM VersionInfo");
        _services.Get<MigrationManager>().ApplyUpMigrations(typeof(NopStartup).Assembly);

        // The rerun records exactly two versions again, and the schema text is unchanged.
        Assert.Equal(2, Query("SELECT Version FROM VersionInfo").Count);
        Assert.Equal(schema, Query(schemaSql));
        Assert.Equal(5, await Fresh<IBexioStateService>().GetValueAsync<int>("kept", 0));
    }

    [Fact]
    public async Task State_values_are_set_read_with_shared_fallback_and_deleted()
    {
        var state = _services.Get<IBexioStateService>();
        // The same name is stored once for store 0 and once for store 1.
        await state.SetValueAsync("Run.Last", 7, 0);
        await state.SetValueAsync("Run.Last", 9, 1);
        // Name lookup ignores case, since "run.last" finds "Run.Last". With the fourth argument
        // true a lookup may fall back to store 0, but store 1 has its own value 9.
        Assert.Equal(9, await state.GetValueAsync("run.last", 1, -1, true));
        // Store 2 has no row, and without the fallback flag the default -1 comes back.
        Assert.Equal(-1, await state.GetValueAsync("Run.Last", 2, -1));
        Assert.Equal(7, await state.GetValueAsync("Run.Last", 2, -1, true));

        // After store 1's row is deleted, store 1 reports no value of its own, but the fallback
        // still yields store 0's 7.
        await state.DeleteValueAsync("Run.Last", 1);
        var fresh = Fresh<IBexioStateService>();
        Assert.False(await fresh.ValueExistsAsync("Run.Last", 1));
        Assert.Equal(7, await fresh.GetValueAsync("Run.Last", 1, -1, true));

        // a value not yet in the state table is taken over from a setting of the same name
        await _services.Get<ISettingService>().SetSettingAsync("Bexio.Legacy", "abc", 3);
        Assert.Equal("abc", await fresh.GetValueAsync<string>("Bexio.Legacy", 3));
        // The taken-over setting is written to BexioState under the lower-cased name, as exactly
        // one row for store 3.
        Assert.Single(Query("SELECT Value FROM BexioState WHERE Name = 'bexio.legacy' AND StoreId = 3"));
    }

    /// <summary>
    /// Gets or creates the sync record as Pending from the scheduled source, lets the caller change
    /// its fields, then saves it. The Order is only built in memory; the payment test inserts real
    /// orders because payment selection depends on the order's payment status.
    /// </summary>
    private async Task<BexioOrderSync> SyncAsync(int orderId, Action<BexioOrderSync> set, int storeId = 1)
    {
        var service = _services.Get<IBexioOrderSyncService>();
        var record = await service.GetOrCreateAsync(new Order { Id = orderId, StoreId = storeId }, BexioSyncStatus.Pending, UploadSource.Scheduled);
        set(record);
        await service.UpdateAsync(record);
        return record;
    }

    /// <summary>
    /// Returns a change that first puts the record into the uploaded state: invoice 5, invoice
    /// status Pending, payment Open and document snapshot stored. The caller's change runs last and
    /// can override any of these fields.
    /// </summary>
    private static Action<BexioOrderSync> Uploaded(Action<BexioOrderSync> set) => record =>
    {
        (record.Status, record.InvoiceId, record.InvoiceStatusId) = (BexioSyncStatus.Uploaded, 5, (int)BexioInvoiceStatus.Pending);
        (record.PaymentStatus, record.DocumentStatus) = (BexioPaymentStatus.Open, BexioDocumentStatus.SnapshotStored);
        set(record);
    };

    [Fact]
    public async Task GetOrCreate_makes_one_record_per_order()
    {
        var service = _services.Get<IBexioOrderSyncService>();
        var order = new Order { Id = 41, StoreId = 2 };
        var created = await service.GetOrCreateAsync(order, BexioSyncStatus.Pending, UploadSource.Event);
        created.Status = BexioSyncStatus.Uploaded;
        await service.UpdateAsync(created);

        // A second call from a new scope with a different status and source returns the existing
        // row untouched. Its id, store 2, status Uploaded and source Event all remain as they
        // were.
        var again = await Fresh<IBexioOrderSyncService>().GetOrCreateAsync(order, BexioSyncStatus.Pending, UploadSource.Manual);
        Assert.Equal((created.Id, 2, BexioSyncStatus.Uploaded, UploadSource.Event), (again.Id, again.StoreId, again.Status, again.LastSource));
        Assert.Single(await service.GetByOrderIdsAsync([41]));
    }

    [Fact]
    public async Task Due_uploads_are_pending_or_retrying_of_the_store_and_time_has_come()
    {
        // Orders 1 (Pending, no retry time) and 2 (retry time passed) are due. Order 3 waits for
        // its future retry time, 4 is Failed, 5 is Uploaded and 6 belongs to store 2.
        await SyncAsync(1, _ => { });
        await SyncAsync(2, r => (r.Status, r.NextAttemptOnUtc) = (BexioSyncStatus.RetryPending, _past));
        await SyncAsync(3, r => (r.Status, r.NextAttemptOnUtc) = (BexioSyncStatus.RetryPending, _future));
        await SyncAsync(4, r => r.Status = BexioSyncStatus.Failed);
        await SyncAsync(5, r => r.Status = BexioSyncStatus.Uploaded);
        await SyncAsync(6, _ => { }, storeId: 2);

        var due = await _services.Get<IBexioOrderSyncService>().GetDueAsync(1, DateTime.UtcNow, 50);
        Assert.Equal([1, 2], due.Select(r => r.OrderId).Order());
    }

    [Fact]
    public async Task Due_payments_are_open_invoices_of_paid_orders_within_attempt_limit()
    {
        // Inserts a real order with the given payment status; the repository fills in the Id that
        // the sync record then refers to.
        async Task<int> orderAsync(PaymentStatus status)
        {
            var order = new Order { StoreId = 1, PaymentStatusId = (int)status };
            await _services.Get<IRepository<Order>>().InsertAsync(order);
            return order.Id;
        }

        // Two records are due: the paid order with an open invoice, and the partially refunded
        // order whose partial payment is at 2 attempts with its retry time passed. The rest are
        // excluded in turn by a pending order, an existing payment id, 3 attempts, a future retry
        // time and payment status Paid.
        var paid = await SyncAsync(await orderAsync(PaymentStatus.Paid), Uploaded(_ => { }));
        var partial = await SyncAsync(await orderAsync(PaymentStatus.PartiallyRefunded),
            Uploaded(r => (r.PaymentStatus, r.PaymentAttempts, r.PaymentNextAttemptOnUtc) = (BexioPaymentStatus.Partial, 2, _past)));
        await SyncAsync(await orderAsync(PaymentStatus.Pending), Uploaded(_ => { }));
        await SyncAsync(await orderAsync(PaymentStatus.Paid), Uploaded(r => r.PaymentId = 9));
        await SyncAsync(await orderAsync(PaymentStatus.Paid), Uploaded(r => r.PaymentAttempts = 3));
        await SyncAsync(await orderAsync(PaymentStatus.Paid), Uploaded(r => r.PaymentNextAttemptOnUtc = _future));
        await SyncAsync(await orderAsync(PaymentStatus.Paid), Uploaded(r => r.PaymentStatus = BexioPaymentStatus.Paid));

        // The attempt limit passed here is 3, so the record at 3 attempts is left out and the one
        // at 2 is kept.
        var due = await _services.Get<IBexioOrderSyncService>().GetDuePaymentsAsync(1, DateTime.UtcNow, 3, 50);
        Assert.Equal([paid.Id, partial.Id], due.Select(r => r.Id).Order());
    }

    [Fact]
    public async Task Due_documents_are_waiting_documents_of_issued_invoices()
    {
        // Due are record 1 (snapshot stored) and record 2 (RetryRequired with its time passed).
        // Excluded are a future retry, a document already sent, an invoice still Draft or
        // Cancelled, and a Voided sync.
        await SyncAsync(1, Uploaded(_ => { }));
        await SyncAsync(2, Uploaded(r => (r.DocumentStatus, r.NextAttemptOnUtc) = (BexioDocumentStatus.RetryRequired, _past)));
        await SyncAsync(3, Uploaded(r => (r.DocumentStatus, r.NextAttemptOnUtc) = (BexioDocumentStatus.RetryRequired, _future)));
        await SyncAsync(4, Uploaded(r => r.DocumentStatus = BexioDocumentStatus.Sent));
        await SyncAsync(5, Uploaded(r => r.InvoiceStatusId = (int)BexioInvoiceStatus.Draft));
        await SyncAsync(6, Uploaded(r => r.InvoiceStatusId = (int)BexioInvoiceStatus.Cancelled));
        await SyncAsync(7, Uploaded(r => r.Status = BexioSyncStatus.Voided));

        var due = await _services.Get<IBexioOrderSyncService>().GetDueDocumentsAsync(1, DateTime.UtcNow, 50);
        Assert.Equal([1, 2], due.Select(r => r.OrderId).Order());
    }

    [Fact]
    public async Task Due_refunds_are_pending_or_failed_of_the_store_and_time_has_come()
    {
        var service = _services.Get<IBexioOrderSyncService>();
        // Inserts a full refund row directly; NextAttemptOnUtc stays null unless a time is given.
        Task refund(int orderId, BexioRefundStatus status, DateTime? next = null, int storeId = 1) => service.InsertRefundAsync(new BexioRefundSync
            { OrderId = orderId, StoreId = storeId, Status = status, NextAttemptOnUtc = next, RefundType = BexioRefundType.Full });
        // Refund 1 is Pending with no retry time and still counts as due, and refund 2 failed with
        // its time passed. Refunds 3 (future time), 4 (Abandoned), 5 (Created) and 6 (store 2)
        // stay out.
        await refund(1, BexioRefundStatus.Pending);
        await refund(2, BexioRefundStatus.Failed, _past);
        await refund(3, BexioRefundStatus.Failed, _future);
        await refund(4, BexioRefundStatus.Abandoned);
        await refund(5, BexioRefundStatus.Created);
        await refund(6, BexioRefundStatus.Pending, storeId: 2);

        var due = await service.GetDueRefundsAsync(1, DateTime.UtcNow, 50);
        Assert.Equal([1, 2], due.Select(r => r.OrderId).Order());
    }

    [Theory]
    [InlineData(IntegrationLogMode.All, 2)]
    [InlineData(IntegrationLogMode.ErrorsOnly, 1)]
    [InlineData(IntegrationLogMode.None, 0)]
    public async Task Log_writes_what_the_log_mode_allows_details_cut(IntegrationLogMode mode, int expected)
    {
        var log = _services.Get<IBexioLogService>();
        // max is the cap on stored details; the error entry gets a details string five characters
        // longer than that.
        var (settings, max) = (new BexioAccountingSettings { LogMode = mode }, BexioAccountingDefaults.MaxLoggedDetailsLength);
        await log.LogAsync(settings, 1, BexioLogType.Sync, BexioLogLevel.Information, "info");
        await log.LogAsync(settings, 1, BexioLogType.Sync, BexioLogLevel.Error, "error", new string('x', max + 5));

        // Mode All writes both entries, ErrorsOnly writes only the error, and None writes nothing.
        var items = await log.SearchAsync();
        Assert.Equal(expected, items.TotalCount);
        // The information entry has no details, so its length is null; the error entry's details
        // are cut to exactly max characters.
        Assert.All(items, item => Assert.Equal(item.LogLevel == BexioLogLevel.Error ? max : null, item.Details?.Length));
    }

    [Theory]
    [InlineData(30, "new")]
    [InlineData(0, "new,old")]
    public async Task Log_retention_deletes_old_items_zero_keeps_them(int days, string kept)
    {
        await _services.Get<ISettingService>().SaveSettingAsync(new BexioAccountingSettings { LogRetentionDays = days }, x => x.LogRetentionDays);
        // "old" is 31 days back and "new" 29 days back, one on each side of a 30-day retention.
        foreach (var (message, age) in new[] { ("old", -31), ("new", -29) })
            await _services.Get<IRepository<BexioLog>>().InsertAsync(new BexioLog { Message = message, CreatedOnUtc = DateTime.UtcNow.AddDays(age) });

        var log = _services.Get<IBexioLogService>();
        await log.DeleteOldRecordsAsync();
        // With 30 days only "new" remains. With 0 nothing is deleted, and the search lists "new"
        // ahead of "old".
        Assert.Equal(kept, string.Join(",", (await log.SearchAsync()).Select(item => item.Message)));
    }

    [Theory]
    [InlineData(1, 1, true, "country")]
    [InlineData(1, 2, true, "business")]
    [InlineData(1, 2, false, "other-country")]
    [InlineData(1, 3, false, "store")]
    [InlineData(3, 3, false, "fallback")]
    [InlineData(2, 1, true, "store2-country-business")]
    public async Task Tax_mapping_prefers_country_then_customer_type_then_store_match(int storeId, int countryId, bool isBusiness, string expected)
    {
        var service = _services.Get<IBexioTaxMappingService>();
        // With no mappings stored, resolving gives null for every case.
        Assert.Null(await service.ResolveAsync(storeId, countryId, isBusiness));

        // Store 0 and country 0 act as wildcards, and customer type Any matches both private and
        // business customers.
        foreach (var (store, country, type, note) in new[]
                 {
                     (0, 0, CustomerType.Any, "fallback"), (1, 0, CustomerType.Any, "store"), (0, 0, CustomerType.Business, "business"),
                     (0, 1, CustomerType.Any, "country"), (2, 1, CustomerType.Business, "store2-country-business"), (0, 2, CustomerType.Private, "other-country")
                 })
            await service.InsertAsync(new BexioTaxMapping { StoreId = store, CountryId = country, CustomerType = type, TaxNote = note, MwstTypeId = -1 });

        // For store 1, country 2, business, "other-country" is Private and fails. "business"
        // matches on customer type and beats "store", which only matches on store, so customer
        // type ranks above store. Country in turn beats both, as the store 1, country 1 case gives
        // "country".
        Assert.Equal(expected, (await service.ResolveAsync(storeId, countryId, isBusiness))?.TaxNote);
    }
}
