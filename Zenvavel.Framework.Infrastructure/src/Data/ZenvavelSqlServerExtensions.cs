using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Zenvavel.Framework.Infrastructure.Data;

/// <summary>
/// Configures a DbContext to store Zenvavel tables in a specific SQL Server schema. A blank schema or the
/// default <c>dbo</c> is the null variation (bare table names, <c>__EFMigrationsHistory</c> in the default
/// schema), so existing models and history tables are untouched.
/// </summary>
public static class ZenvavelSqlServerExtensions
{
    /// <summary>
    /// Configures SQL Server with Zenvavel-specific settings. The schema scopes the migrations history so two
    /// Zenvavel databases can coexist in one SQL Server without colliding.
    /// </summary>
    public static DbContextOptionsBuilder UseZenvavelSqlServer(
        this DbContextOptionsBuilder options,
        string? connectionString,
        string? schema)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Null for a blank value or for dbo, which selects the stock SQL Server setup.
        var normalized = ZenvavelSchema.Normalize(schema);

        options.UseSqlServer(connectionString, sql =>
        {
            if (normalized is not null)
            {
                // For schema Data the history table becomes [Data].[__EFMigrationsHistory].
                sql.MigrationsHistoryTable(HistoryRepository.DefaultTableName, normalized);
            }
        });

        // The generator, the warning setting and the extension are only added for a non-default
        // schema.
        if (normalized is not null)
        {
            // The replacement generator points the migration operations at the configured schema.
            options.ReplaceService<IMigrationsSqlGenerator, ZenvavelMigrationsSqlGenerator>();

            // Pending model changes are not reported as a warning for schema-scoped contexts.
            options.ConfigureWarnings(warnings => warnings
                .Ignore(RelationalEventId.PendingModelChangesWarning));

            ((IDbContextOptionsBuilderInfrastructure)options).AddOrUpdateExtension(new ZenvavelSchemaOptionsExtension(normalized));
        }

        return options;
    }
}
