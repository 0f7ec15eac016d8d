/*
 * Creates the table for the state entity, then a unique index on store id plus name. Each step
 * runs only if that table or index is missing, so running Up again changes nothing. Down drops the
 * whole table, and the index goes with it.
 */
using FluentMigrator;
using MelveVo.Plugin.Misc.BexioAccounting.Domain;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.BexioAccounting.Data;

[NopMigration("2026/11/12 20:21:43:6418275", "MelveVo.BexioAccounting runtime state", MigrationProcessType.NoMatter)]
public class StateMigration : Migration
{
    private const string StoreIndexName = "IX_FNS_BXO_State_Name_StoreId";

    private static string TableName => NameCompatibilityManager.GetTableName(typeof(BexioState));

    public override void Up()
    {
        if (!Schema.Table(TableName).Exists())
            Create.TableFor<BexioState>();

        if (Schema.Table(TableName).Index(StoreIndexName).Exists())
            return;

        // Because the index is unique, each name can appear only once per store.
        Create.Index(StoreIndexName)
            .OnTable(TableName)
            .OnColumn(nameof(BexioState.StoreId)).Ascending()
            .OnColumn(nameof(BexioState.Name)).Ascending()
            .WithOptions()
            .Unique()
            .WithOptions()
            .NonClustered();
    }

    public override void Down()
    {
        if (Schema.Table(TableName).Exists())
            Delete.Table(TableName);
    }
}
