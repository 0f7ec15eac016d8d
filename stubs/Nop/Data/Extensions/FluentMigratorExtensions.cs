// Stand-in for nopCommerce: Nop.Data.Extensions.FluentMigratorExtensions (Create.TableFor<TEntity>()).
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Extensions;

public static partial class FluentMigratorExtensions
{
    /// <summary>
    /// Creates the entity's table: Id identity key, the entity's builder (NopEntityBuilder in the entity's assembly),
    /// then a column per mapped property the builder did not declare.
    /// </summary>
    public static CreateTableExpressionBuilder TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
    {
        var type = typeof(TEntity);
        var builder = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(type));
        builder.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

        // This stub searches only the entity's own assembly for a builder; nopCommerce finds
        // entity builders through its type finder across the loaded assemblies.
        var entityBuilderType = type.Assembly.GetTypes()
            .FirstOrDefault(candidate => !candidate.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(candidate));
        if (entityBuilderType != null)
            ((IEntityBuilder)Activator.CreateInstance(entityBuilderType)!).MapEntity(builder);

        foreach (var property in NopMappingSchema.GetColumnProperties(type))
        {
            if (builder.Expression.Columns.Any(column => column.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase)))
                continue;

            var columnType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var column = builder.WithColumn(property.Name);
            var options = columnType == typeof(int) ? column.AsInt32()
                : columnType == typeof(long) ? column.AsInt64()
                : columnType == typeof(decimal) ? column.AsDecimal(18, 4)
                : columnType == typeof(bool) ? column.AsBoolean()
                : columnType == typeof(DateTime) ? column.AsDateTime()
                : columnType == typeof(Guid) ? column.AsGuid()
                : columnType == typeof(byte[]) ? column.AsBinary(int.MaxValue)
                : column.AsString(int.MaxValue);

            if (NopMappingSchema.IsNullable(property.PropertyType))
                options.Nullable();
            else
                options.NotNullable();
        }

        return builder;
    }
}
