// Stand-in for nopCommerce: Nop.Data.Mapping.Builders (entity builders that shape an entity's table).
using FluentMigrator.Builders.Create.Table;
using Nop.Core;

namespace Nop.Data.Mapping.Builders;

public partial interface IEntityBuilder
{
    void MapEntity(CreateTableExpressionBuilder table);
}

public abstract partial class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : BaseEntity
{
    public abstract void MapEntity(CreateTableExpressionBuilder table);
}
