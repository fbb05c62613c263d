using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Zenvavel.Platform.Data;

/// <summary>
/// Factory for EF Core design-time tooling (e.g. <c>dotnet ef migrations</c>).
///
/// Uses a fixed local connection unless <c>ZENVAVEL_MIGRATIONS_CONNECTION</c> is set — migrations
/// need the model, not a reachable database. It does not read application configuration.
/// </summary>
public sealed class PlatformDbContextFactory : IDesignTimeDbContextFactory<PlatformDbContext>
{
    private const string DefaultDesignConnection =
        "Server=.;Database=ZenvavelCRM;Trusted_Connection=True;TrustServerCertificate=True;";

    public PlatformDbContext CreateDbContext(string[] args)
    {
        // The environment variable, when set, always wins over the built-in local connection.
        var connection = Environment.GetEnvironmentVariable("ZENVAVEL_MIGRATIONS_CONNECTION")
            ?? DefaultDesignConnection;

        var optionsBuilder = new DbContextOptionsBuilder<PlatformDbContext>();
        optionsBuilder.UseSqlServer(
            connection,
            sql => sql.MigrationsAssembly(typeof(PlatformDbContext).Assembly.FullName));

        // This uses the constructor without a schema extension, so design-time models always use
        // the default schema.
        return new PlatformDbContext(optionsBuilder.Options);
    }
}
