// Stand-in for nopCommerce: Nop.Data data provider and settings, over one SQLite file through linq2db.
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using Microsoft.Data.Sqlite;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data;

/// <summary>Where the database is: the SQLite file (relative paths are taken from the current directory, the host's content root).</summary>
public partial class DataSettings
{
    public string DataFilePath { get; set; } = Path.Combine("App_Data", "nop.db");

    public string ConnectionString => new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(DataFilePath) }.ToString();
}

public partial class NopDataProvider
{
    private readonly DataOptions _options;

    public NopDataProvider(DataSettings dataSettings)
    {
        DataSettings = dataSettings;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dataSettings.DataFilePath))!);
        _options = new DataOptions()
            .UseSQLite(dataSettings.ConnectionString, SQLiteProvider.Microsoft)
            .UseMappingSchema(NopMappingSchema.MappingSchema);
    }

    public DataSettings DataSettings { get; }

    public virtual DataConnection CreateDataConnection() => new(_options);

    /// <summary>A query over the entity's table (the context opens a connection per query, as nopCommerce's does)</summary>
    public virtual ITable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity => new DataContext(_options).GetTable<TEntity>();

    /// <summary>Creates the entity's table with the mapped columns (used for host tables)</summary>
    public virtual void CreateTableIfNotExists<TEntity>() where TEntity : BaseEntity
    {
        using var dataConnection = CreateDataConnection();
        dataConnection.CreateTable<TEntity>(tableOptions: TableOptions.CreateIfNotExists);
    }
}
