using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Infrastructure.Auditing;
using Zenvavel.Framework.Infrastructure.Data.Interceptors;
using Zenvavel.Framework.Infrastructure.Jobs;
using Zenvavel.Framework.Web;
using Zenvavel.Platform;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Tests.Jobs;

/// <summary>
/// The program as Program.cs composes it (<c>AddZenvavel().AddPlatform()</c>, <c>UseZenvavel()</c>) for job
/// tests, given a file storage root in its own content root, and a connection string and an update service address that reach nothing (loopback port 1: the platform registers its database
/// services and its start-up readers find no installed state), with the <see cref="PlatformDbContext"/> options
/// swapped to one SQLite in-memory database (same interceptors) whose schema is built from the model. Of the
/// hosted services only the web server and the start-up steps run (platform initializer: permissions, SuperAdmin
/// and default roles; API policy warm-up; language, taxonomy and provisioned form seeders), in the program's
/// order; no background loop, job server or outside call. The host's MVC libraries are added as application parts,
/// as the host's build names them. <see cref="Client"/> talks to the started program; <see cref="Scope"/> opens a
/// request scope with an HttpContext (signed in when given a principal from <see cref="SignInAsync"/>) on the
/// primary site, and SQLite stands in for SQL Server's rowversion and DateTimeOffset ordering. <c>configure</c> replaces registrations a test must control (a clock, a sender); <c>settings</c> adds configuration the program reads at composition (a feature switch).
/// </summary>
public sealed class PlatformServices : IAsyncDisposable
{
    private static readonly HashSet<string> StartedServices =
    [
        "GenericWebHostService", "PlatformInitializerHostedService", "ApiSecurityPolicyWarmup",
        "LanguageSeederHostedService", "TaxonomySeederHostedService", "ProvisionedFormSeeder",
    ];
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly string _contentRoot = Directory.CreateTempSubdirectory("zenvavel-jobs-").FullName;
    private readonly WebApplication _app;

    public PlatformServices(Action<IServiceCollection>? configure = null, Dictionary<string, string?>? settings = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = _contentRoot,
            EnvironmentName = Environments.Production,
            ApplicationName = typeof(PlatformServices).Assembly.GetName().Name,
        });
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Configuration["ConnectionStrings:zenvavel"] = "Server=127.0.0.1,1;Database=Zenvavel;Connect Timeout=1;TrustServerCertificate=True";
        builder.Configuration["Zenvavel:Updates:ServiceUrl"] = "http://127.0.0.1:1/";
        builder.Configuration["Zenvavel:Storage:RootPath"] = Path.Combine(_contentRoot, "storage");
        builder.Configuration.AddInMemoryCollection(settings ?? []);
        builder.AddZenvavel().AddPlatform();

        var services = builder.Services;
        services.AddMvcCore().ConfigureApplicationPartManager(manager =>
        {
            foreach (var assembly in new[] { typeof(ZenvavelWebExtensions).Assembly, typeof(ZenvavelPlatformExtensions).Assembly })
            {
                foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
                {
                    manager.ApplicationParts.Add(part);
                }
            }
        });
        services.RemoveAll<IDbContextOptionsConfiguration<PlatformDbContext>>();
        services.RemoveAll<DbContextOptions<PlatformDbContext>>();
        services.AddDbContext<PlatformDbContext>((provider, options) => options.UseSqlite(_connection)
            .ReplaceService<IModelCustomizer, SqliteModelCustomizer>()
            .ReplaceService<IEvaluatableExpressionFilter, SqliteClockFilter>()
            .AddInterceptors(provider.GetRequiredService<AuditableEntityInterceptor>(),
                provider.GetRequiredService<SoftDeleteInterceptor>(),
                provider.GetRequiredService<EntityAuditInterceptor>(),
                provider.GetRequiredService<DomainEventDispatchInterceptor>()));
        foreach (var hosted in services.Where(service => service.ServiceType == typeof(IHostedService)
            && !StartedServices.Contains(service.ImplementationType?.Name ?? string.Empty)).ToList())
        {
            services.Remove(hosted);
        }

        configure?.Invoke(services);
        _app = builder.Build();
        _app.UseZenvavel();

        // SQLite reads SQL Server's (max) lengths as a syntax error, so they are dropped from the script; it has no
        // rowversion either, so a row version column takes a random value when its row is inserted.
        _connection.Open();
        using (var scope = Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            var script = db.Database.GenerateCreateScript().Replace("(max)", string.Empty);
            db.Database.ExecuteSqlRaw(Regex.Replace(script, "(\"RowVersion\" BLOB(?: NOT)? NULL)", "$1 DEFAULT (randomblob(8))"));
        }

        _app.StartAsync().GetAwaiter().GetResult();
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(_app.Urls.First()) };
    }

    public IServiceProvider Services => _app.Services;

    /// <summary>SQLite compares and orders no DateTimeOffset; stored as binary (UTC ticks first) it does.</summary>
    private sealed class SqliteModelCustomizer(ModelCustomizerDependencies dependencies) : RelationalModelCustomizer(dependencies)
    {
        public override void Customize(ModelBuilder modelBuilder, DbContext context)
        {
            base.Customize(modelBuilder, context);
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(entity => entity.GetProperties())
                .Where(property => property.ClrType == typeof(DateTimeOffset) || property.ClrType == typeof(DateTimeOffset?)))
            {
                property.SetValueConverter(new DateTimeOffsetToBinaryConverter());
            }
        }
    }

    /// <summary>SQLite has no DateTimeOffset clock; a query reads <c>DateTimeOffset.UtcNow</c> as a parameter.</summary>
    private sealed class SqliteClockFilter(EvaluatableExpressionFilterDependencies dependencies, RelationalEvaluatableExpressionFilterDependencies relational)
        : RelationalEvaluatableExpressionFilter(dependencies, relational)
    {
        public override bool IsEvaluatableExpression(Expression expression, IModel model)
            => expression is MemberExpression { Member.Name: nameof(DateTimeOffset.UtcNow) } member && member.Member.DeclaringType == typeof(DateTimeOffset)
                || base.IsEvaluatableExpression(expression, model);
    }

    public HttpClient Client { get; }

    /// <summary>A request scope: the accessor's HttpContext runs on it, signed in as <paramref name="user"/> when given.</summary>
    public AsyncServiceScope Scope(ClaimsPrincipal? user = null)
    {
        var scope = Services.CreateAsyncScope();
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext =
            new DefaultHttpContext { RequestServices = scope.ServiceProvider, User = user ?? new ClaimsPrincipal(new ClaimsIdentity()) };
        return scope;
    }

    /// <summary>Creates an active user (in <paramref name="role"/> when given) and the principal sign-in gives it.</summary>
    public async Task<ClaimsPrincipal> SignInAsync(string userName, string? role = null)
    {
        await using var scope = Services.CreateAsyncScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
        var user = new AppUser { UserName = userName, IsActive = true };
        Assert.True((await users.CreateAsync(user, "Passw0rd!Strong")).Succeeded);
        if (role is not null)
        {
            Assert.True((await users.AddToRoleAsync(user, role)).Succeeded);
        }

        return await scope.ServiceProvider.GetRequiredService<IUserClaimsPrincipalFactory<AppUser>>().CreateAsync(user);
    }

    /// <summary>Runs the next job queued for the in-process worker (which the fixture does not start) in a scope of its own.</summary>
    public async Task RunQueuedJobAsync(TimeSpan timeout)
    {
        using var cancel = new CancellationTokenSource(timeout);
        await using var queued = Services.GetRequiredService<BackgroundJobQueue>().ReadAllAsync(cancel.Token).GetAsyncEnumerator(cancel.Token);
        Assert.True(await queued.MoveNextAsync());
        await using var scope = Scope();
        await queued.Current(scope.ServiceProvider, cancel.Token);
    }

    /// <summary>The access token the API sign-in (/api/auth/token) issues to an existing user.</summary>
    public async Task<string> BearerAsync(string userName)
    {
        using var token = await Client.PostAsJsonAsync("/api/auth/token", new { userName, password = "Passw0rd!Strong" });
        return JsonDocument.Parse(await token.Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetProperty("accessToken").GetString()!;
    }

    /// <summary>An API call with a bearer token (and a JSON body when given) that must answer <paramref name="expected"/>; returns the body.</summary>
    public async Task<string> SendAsync(string bearer, HttpMethod method, string path, HttpStatusCode expected, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var answer = await Client.SendAsync(request);
        var text = await answer.Content.ReadAsStringAsync();
        Assert.True(expected == answer.StatusCode, $"{method} {path}: {answer.StatusCode} {text}");
        return text;
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        await _connection.DisposeAsync();
        Directory.Delete(_contentRoot, recursive: true);
    }
}
