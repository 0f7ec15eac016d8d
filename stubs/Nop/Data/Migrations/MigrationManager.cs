// Stand-in for nopCommerce: Nop.Data.Migrations.MigrationManager, runs an assembly's migrations with FluentMigrator on the SQLite file.
using System.Reflection;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Data.Migrations;

/// <summary>Applied versions are kept in FluentMigrator's VersionInfo table, so running again applies nothing twice.</summary>
public partial class MigrationManager
{
    private readonly NopDataProvider _dataProvider;

    public MigrationManager(NopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    protected virtual void Run(Assembly assembly, Action<IMigrationRunner> action)
    {
        using var serviceProvider = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner
                .AddSQLite()
                .WithGlobalConnectionString(_dataProvider.DataSettings.ConnectionString)
                .ScanIn(assembly).For.Migrations())
            .BuildServiceProvider(false);
        using var scope = serviceProvider.CreateScope();

        action(scope.ServiceProvider.GetRequiredService<IMigrationRunner>());
    }

    public virtual void ApplyUpMigrations(Assembly assembly) => Run(assembly, runner => runner.MigrateUp());

    public virtual void ApplyDownMigrations(Assembly assembly) => Run(assembly, runner => runner.MigrateDown(0));
}
