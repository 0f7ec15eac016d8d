/*
 * Configures the table for order-sync records, which the schema migration builds through TableFor.
 * Text columns get fixed maximum lengths and may be null, and the two invoice amounts get a set
 * decimal precision.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting.Data;

/// <summary>
/// Represents an entity builder for BexioOrderSync
/// </summary>
public class BexioOrderSyncBuilder : NopEntityBuilder<BexioOrderSync>
{
    /// <summary>
    /// Apply entity configuration
    /// </summary>
    /// <param name="table">Create table expression builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Decimal(18, 4) keeps four fractional digits, so a total such as 1234.5678 is stored
        // exactly. The network-link length comes from a shared plugin constant, so any code that
        // limits links to that constant stays in step with the column.
        table
            .WithColumn(nameof(BexioOrderSync.UncertainReference)).AsString(100).Nullable()
            .WithColumn(nameof(BexioOrderSync.CurrencyCode)).AsString(10).Nullable()
            .WithColumn(nameof(BexioOrderSync.InvoiceNumber)).AsString(100).Nullable()
            .WithColumn(nameof(BexioOrderSync.NetworkLink)).AsString(BexioAccountingDefaults.MaxNetworkLinkLength).Nullable()
            .WithColumn(nameof(BexioOrderSync.LastError)).AsString(4000).Nullable()
            .WithColumn(nameof(BexioOrderSync.InvoiceTotal)).AsDecimal(18, 4)
            .WithColumn(nameof(BexioOrderSync.InvoiceTaxTotal)).AsDecimal(18, 4);
    }
}
