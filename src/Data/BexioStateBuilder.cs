/*
 * Configures the state table as name/value pairs: the name is required and limited by a plugin
 * constant, while the value may be null and, through int.MaxValue, has no practical length limit.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting.Data;

public class BexioStateBuilder : NopEntityBuilder<BexioState>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(BexioState.Name)).AsString(BexioAccountingDefaults.MaxStateNameLength).NotNullable()
            .WithColumn(nameof(BexioState.Value)).AsString(int.MaxValue).Nullable();
    }
}
