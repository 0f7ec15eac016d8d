/*
 * Creates the plugin's order-sync, refund-sync, log and tax-mapping tables and then their indexes.
 * Every step is guarded by an existence check, so running Up again on a partly built schema only
 * adds what is missing. Tables come first because each index check and creation names its table.
 * Down drops the log and tax-mapping tables when they exist.
 */
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting.Data.Migrations;

/// <summary>
/// Represents BexioAccounting schema migration
/// </summary>
[NopMigration("2026/10/25 17:41:06:2819473", "MelveVo.BexioAccounting base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// Looked up on each access through the same name mapping that TableFor uses, so the existence
    /// checks and index targets hit the real table name.
    /// </summary>
    private static string OrderSyncTable
    {
        get
        {
            return NameCompatibilityManager.GetTableName(typeof(BexioOrderSync));
        }
    }

    private static string RefundSyncTable
    {
        get
        {
            return NameCompatibilityManager.GetTableName(typeof(BexioRefundSync));
        }
    }

    private static string LogTable
    {
        get
        {
            return NameCompatibilityManager.GetTableName(typeof(BexioLog));
        }
    }

    private static string TaxMappingTable
    {
        get
        {
            return NameCompatibilityManager.GetTableName(typeof(BexioTaxMapping));
        }
    }

    /// <summary>
    /// Fixed index names let each existence check in Up find an index built by an earlier run;
    /// renaming one would make Up add a second index under the new name.
    /// </summary>
    private const string OrderSyncOrderIdIndex        = "IX_ZENDATRA_BXO_OrderSync_OrderId";
    private const string OrderSyncStoreStatusIndex    = "IX_ZENDATRA_BXO_OrderSync_StoreId_StatusId";
    private const string OrderSyncStoreDocStatusIndex = "IX_ZENDATRA_BXO_OrderSync_StoreId_DocumentStatusId";
    private const string OrderSyncStorePayStatusIndex = "IX_ZENDATRA_BXO_OrderSync_StoreId_PaymentStatusId";
    private const string OrderSyncInvoiceIdIndex      = "IX_ZENDATRA_BXO_OrderSync_InvoiceId";
    private const string OrderSyncInvoiceNumberIndex  = "IX_ZENDATRA_BXO_OrderSync_InvoiceNumber";

    /// <summary>
    /// Unlike the order-sync order index, the refund order-id index is not unique, so several
    /// refunds can belong to one order.
    /// </summary>
    private const string RefundSyncOrderIdIndex      = "IX_ZENDATRA_BXO_RefundSync_OrderId";
    private const string RefundSyncStoreStatusIndex  = "IX_ZENDATRA_BXO_RefundSync_StoreId_StatusId";
    private const string RefundSyncCreditInvoiceIndex = "IX_ZENDATRA_BXO_RefundSync_CreditInvoiceId";

    /// <summary>
    /// The creation-time index is built descending, so the newest log entries come first in index
    /// order.
    /// </summary>
    private const string LogCreatedOnIndex = "IX_ZENDATRA_BXO_Log_CreatedOnUtc";
    private const string LogOrderIdIndex   = "IX_ZENDATRA_BXO_Log_OrderId";

    public override void Up()
    {
        // TableFor builds the table from the entity type and its entity builder, so the lengths
        // and nullability set there apply here.
        if (!Schema.Table(OrderSyncTable).Exists())
            Create.TableFor<BexioOrderSync>();

        if (!Schema.Table(RefundSyncTable).Exists())
            Create.TableFor<BexioRefundSync>();

        if (!Schema.Table(LogTable).Exists())
            Create.TableFor<BexioLog>();

        if (!Schema.Table(TaxMappingTable).Exists())
            Create.TableFor<BexioTaxMapping>();


        // Unique on OrderId: at most one order-sync row may exist per order, and the database
        // rejects a second row for the same order.
        if (!Schema.Table(OrderSyncTable).Index(OrderSyncOrderIdIndex).Exists())
            Create.Index(OrderSyncOrderIdIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(BexioOrderSync.OrderId)).Ascending().WithOptions().Unique().WithOptions().NonClustered();

        // The composite indexes lead with StoreId, so they serve queries that filter by store and
        // then by one status column, not queries on the status alone.
        if (!Schema.Table(OrderSyncTable).Index(OrderSyncStoreStatusIndex).Exists())
            Create.Index(OrderSyncStoreStatusIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(BexioOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(BexioOrderSync.StatusId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(OrderSyncTable).Index(OrderSyncStoreDocStatusIndex).Exists())
            Create.Index(OrderSyncStoreDocStatusIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(BexioOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(BexioOrderSync.DocumentStatusId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(OrderSyncTable).Index(OrderSyncStorePayStatusIndex).Exists())
            Create.Index(OrderSyncStorePayStatusIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(BexioOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(BexioOrderSync.PaymentStatusId)).Ascending().WithOptions().NonClustered();

        // InvoiceId and InvoiceNumber are indexed separately and are not unique, so duplicate
        // values are still allowed.
        if (!Schema.Table(OrderSyncTable).Index(OrderSyncInvoiceIdIndex).Exists())
            Create.Index(OrderSyncInvoiceIdIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(BexioOrderSync.InvoiceId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(OrderSyncTable).Index(OrderSyncInvoiceNumberIndex).Exists())
            Create.Index(OrderSyncInvoiceNumberIndex).OnTable(OrderSyncTable)
                .OnColumn(nameof(BexioOrderSync.InvoiceNumber)).Ascending().WithOptions().NonClustered();

        // BexioRefundSync Indizes
        if (!Schema.Table(RefundSyncTable).Index(RefundSyncOrderIdIndex).Exists())
            Create.Index(RefundSyncOrderIdIndex).OnTable(RefundSyncTable)
                .OnColumn(nameof(BexioRefundSync.OrderId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(RefundSyncTable).Index(RefundSyncStoreStatusIndex).Exists())
            Create.Index(RefundSyncStoreStatusIndex).OnTable(RefundSyncTable)
                .OnColumn(nameof(BexioRefundSync.StoreId)).Ascending()
                .OnColumn(nameof(BexioRefundSync.StatusId)).Ascending().WithOptions().NonClustered();

        if (!Schema.Table(RefundSyncTable).Index(RefundSyncCreditInvoiceIndex).Exists())
            Create.Index(RefundSyncCreditInvoiceIndex).OnTable(RefundSyncTable)
                .OnColumn(nameof(BexioRefundSync.CreditInvoiceId)).Ascending().WithOptions().NonClustered();

        // BexioLog Indizes
        if (!Schema.Table(LogTable).Index(LogCreatedOnIndex).Exists())
            Create.Index(LogCreatedOnIndex).OnTable(LogTable)
                .OnColumn(nameof(BexioLog.CreatedOnUtc)).Descending().WithOptions().NonClustered();

        if (!Schema.Table(LogTable).Index(LogOrderIdIndex).Exists())
            Create.Index(LogOrderIdIndex).OnTable(LogTable)
                .OnColumn(nameof(BexioLog.OrderId)).Ascending().WithOptions().NonClustered();
    }

    public override void Down()
    {
        // Dropping a table also removes its indexes, so no separate index deletes are needed, and
        // the existence guard keeps Down from failing when a table is already gone.
        if (Schema.Table(LogTable).Exists())
            Delete.Table(LogTable);

        if (Schema.Table(TaxMappingTable).Exists())
            Delete.Table(TaxMappingTable);
    }
}
