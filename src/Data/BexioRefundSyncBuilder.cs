using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting.Data;

/// <summary>
/// Represents an entity builder for BexioRefundSync
/// </summary>
public class BexioRefundSyncBuilder : NopEntityBuilder<BexioRefundSync>
{
    /// <summary>
    /// Apply entity configuration
    /// </summary>
    /// <param name="table">Create table expression builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(BexioRefundSync.UncertainReference)).AsString(100).Nullable()
            .WithColumn(nameof(BexioRefundSync.CompletedOnUtc)).AsDateTime2().Nullable()
            .WithColumn(nameof(BexioRefundSync.CreditInvoiceNumber)).AsString(100).Nullable()
            .WithColumn(nameof(BexioRefundSync.Amount)).AsDecimal(18, 4);
    }
}
