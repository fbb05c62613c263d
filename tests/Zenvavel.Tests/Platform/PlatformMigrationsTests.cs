/*
 * Checks the EF Core migrations offline: the snapshot must match the model, and the generated
 * script must create every model table, with and without a custom schema.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Zenvavel.Framework.Infrastructure.Data;
using Zenvavel.Platform.Data;

namespace Zenvavel.Tests.Platform;

/// <summary>The migrations are the schema MigrateAsync builds; no server is needed to script them.</summary>
public sealed class PlatformMigrationsTests
{
    /// <summary>
    /// Both tests only read the model or generate SQL, so the connection string given here is never
    /// opened.
    /// </summary>
    private static PlatformDbContext CreateContext(string? schema)
    {
        var options = new DbContextOptionsBuilder<PlatformDbContext>();
        options.UseZenvavelSqlServer("Server=localhost;Database=Zenvavel;TrustServerCertificate=True", schema);
        return new PlatformDbContext(options.Options);
    }

    [Fact]
    public void The_snapshot_matches_the_model()
    {
        using var context = CreateContext(schema: null);

        // True would mean the model changed without a migration recording it.
        Assert.False(context.Database.HasPendingModelChanges());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Data")]
    public void The_migrations_script_creates_every_table_of_the_model(string? schema)
    {
        using var context = CreateContext(schema);

        // With no arguments, GenerateScript covers every migration from an empty database to the
        // last one.
        var script = context.GetService<IMigrator>().GenerateScript();

        // For "Data", every table is expected in the form CREATE TABLE [Data].[T] (. With no
        // schema, it is expected as CREATE TABLE [T] (.
        var prefix = schema is null ? string.Empty : $"[{schema}].";
        foreach (var table in context.Model.GetRelationalModel().Tables)
        {
            Assert.Contains($"CREATE TABLE {prefix}[{table.Name}] (", script);
        }

        if (schema is not null)
        {
            // Raw SQL naming no schema is qualified too; the given SQL that names dbo stays as written.
            Assert.DoesNotMatch(new Regex($@"(UPDATE|ALTER TABLE) \[(?!{schema}\]\.|dbo\]\.)"), script);
        }
    }
}
