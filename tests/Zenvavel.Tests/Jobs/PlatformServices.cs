using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Infrastructure.Auditing;
using Zenvavel.Framework.Infrastructure.Data.Interceptors;
using Zenvavel.Framework.Web;
using Zenvavel.Platform;
using Zenvavel.Platform.Data;

namespace Zenvavel.Tests.Jobs;

/// <summary>
/// The program's own composition for job tests: <c>AddZenvavel().AddPlatform()</c> as Program.cs calls them,
/// given a connection string that reaches nothing (loopback port 1, so the platform registers its database
/// services and its start-up readers find no installed state), then the <see cref="PlatformDbContext"/>
/// options swapped to one SQLite in-memory database (same interceptors) whose schema is built from the model.
/// The provider is never started: no hosted service runs. <see cref="Scope"/> opens a request scope with an
/// HttpContext (optionally signed in); its site is the one the program resolves first, the primary site.
/// <paramref name="configure"/> replaces registrations a test must control (a clock, a mail sender).
/// </summary>
public sealed class PlatformServices : IAsyncDisposable
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly string _contentRoot = Directory.CreateTempSubdirectory("zenvavel-jobs-").FullName;

    public PlatformServices(Action<IServiceCollection>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = _contentRoot,
            EnvironmentName = Environments.Production,
        });
        builder.Configuration["ConnectionStrings:zenvavel"] = "Server=127.0.0.1,1;Database=Zenvavel;Connect Timeout=1;TrustServerCertificate=True";
        builder.AddZenvavel().AddPlatform();

        var services = builder.Services;
        services.RemoveAll<IDbContextOptionsConfiguration<PlatformDbContext>>();
        services.RemoveAll<DbContextOptions<PlatformDbContext>>();
        services.AddDbContext<PlatformDbContext>((provider, options) => options.UseSqlite(_connection)
            .AddInterceptors(provider.GetRequiredService<AuditableEntityInterceptor>(),
                provider.GetRequiredService<SoftDeleteInterceptor>(),
                provider.GetRequiredService<EntityAuditInterceptor>(),
                provider.GetRequiredService<DomainEventDispatchInterceptor>()));
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();

        // SQLite reads SQL Server's (max) lengths as a syntax error, so they are dropped from the script.
        _connection.Open();
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
        db.Database.ExecuteSqlRaw(db.Database.GenerateCreateScript().Replace("(max)", string.Empty));
    }

    public ServiceProvider Services { get; }

    /// <summary>A request scope: the accessor's HttpContext runs on it, signed in as <paramref name="user"/> when given.</summary>
    public AsyncServiceScope Scope(ClaimsPrincipal? user = null)
    {
        var scope = Services.CreateAsyncScope();
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext =
            new DefaultHttpContext { RequestServices = scope.ServiceProvider, User = user ?? new ClaimsPrincipal(new ClaimsIdentity()) };
        return scope;
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        await _connection.DisposeAsync();
        Directory.Delete(_contentRoot, recursive: true);
    }
}
