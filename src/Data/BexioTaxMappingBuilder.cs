using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;

namespace MelveVo.Plugin.Misc.BexioAccounting.Data;

/// <summary>
/// Represents an entity builder for BexioTaxMapping
/// </summary>
public class BexioTaxMappingBuilder : NopEntityBuilder<BexioTaxMapping>
{
    /// <summary>
    /// Apply entity configuration
    /// </summary>
    /// <param name="table">Create table expression builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(BexioTaxMapping.TaxNote)).AsString(400).Nullable();
    }
}
