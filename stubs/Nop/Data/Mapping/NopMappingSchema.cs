// Stand-in for nopCommerce: Nop.Data.Mapping (table names and the column rules shared by linq2db and FluentMigrator).
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Nop.Core;

namespace Nop.Data.Mapping;

public static partial class NameCompatibilityManager
{
    public static string GetTableName(Type type) => type.Name;
}

/// <summary>
/// Columns = an entity's public writable properties of column types; enums and navigation properties are not columns.
/// The linq2db mapping is read off every BaseEntity type by reflection, so entities need no attributes.
/// </summary>
public static partial class NopMappingSchema
{
    private static readonly Type[] _columnTypes =
        [typeof(int), typeof(long), typeof(string), typeof(decimal), typeof(bool), typeof(DateTime), typeof(Guid), typeof(byte[])];

    public static MappingSchema MappingSchema { get; } = CreateMappingSchema();

    private static MappingSchema CreateMappingSchema()
    {
        var mappingSchema = new MappingSchema();
        mappingSchema.AddMetadataReader(new NopMetadataReader());
        return mappingSchema;
    }

    public static bool IsNullable(Type type) => !type.IsValueType || Nullable.GetUnderlyingType(type) != null;

    public static bool IsColumn(PropertyInfo property) =>
        property.SetMethod?.IsPublic == true && !property.SetMethod.IsStatic && property.GetIndexParameters().Length == 0
        && _columnTypes.Contains(Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType)
        && property.GetCustomAttribute<NotMappedAttribute>() == null;

    public static IList<PropertyInfo> GetColumnProperties(Type type) => type
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(IsColumn)
        .OrderBy(property => property.Name != nameof(BaseEntity.Id))
        .ToList();

    /// <summary>Gives linq2db a table per entity type and a column per mapped property (Id = identity primary key)</summary>
    private sealed class NopMetadataReader : IMetadataReader
    {
        private static readonly ConcurrentDictionary<(Type, MemberInfo), MappingAttribute[]> _columns = new();

        public MappingAttribute[] GetAttributes(Type type) => typeof(BaseEntity).IsAssignableFrom(type) && !type.IsAbstract
            ? [new LinqToDB.Mapping.TableAttribute(NameCompatibilityManager.GetTableName(type)) { IsColumnAttributeRequired = true }]
            : [];

        public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo) => _columns.GetOrAdd((type, memberInfo), _ =>
            typeof(BaseEntity).IsAssignableFrom(memberInfo.DeclaringType) && memberInfo is PropertyInfo property && IsColumn(property)
                ? [new LinqToDB.Mapping.ColumnAttribute(property.Name)
                {
                    IsPrimaryKey = property.Name == nameof(BaseEntity.Id),
                    IsIdentity = property.Name == nameof(BaseEntity.Id),
                    CanBeNull = IsNullable(property.PropertyType)
                }]
                : []);

        public MemberInfo[] GetDynamicColumns(Type type) => [];

        public string GetObjectID() => $".{nameof(NopMetadataReader)}.";
    }
}
