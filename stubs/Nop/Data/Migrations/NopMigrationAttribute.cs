// Stand-in for nopCommerce: Nop.Data.Migrations (NopMigrationAttribute, MigrationProcessType).
using System.Globalization;
using FluentMigrator;

namespace Nop.Data.Migrations;

public enum MigrationProcessType
{
    NoMatter
}

public partial class NopMigrationAttribute : MigrationAttribute
{
    public const string DateFormat = "yyyy/MM/dd HH:mm:ss:fffffff";

    /// <summary>
    /// Ignores targetMigrationProcess, which nopCommerce keeps on the attribute.
    /// </summary>
    public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
        : base(DateTime.ParseExact(dateTime, DateFormat, CultureInfo.InvariantCulture).Ticks, description)
    {
    }
}
