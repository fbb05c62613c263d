using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Zenvavel.Framework.Core.Guides;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Scheduling;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Infrastructure.Jobs.Hangfire;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Developer.Services;
using Zenvavel.Platform.Features.Geo.Domain;
using Zenvavel.Platform.Features.Geo.Services;

namespace Zenvavel.Tests.Jobs;

/// <summary>Jobs 30, 34, 35 and 36 through the services the program composes.</summary>
public sealed class PlatformServicesJobTests
{
    [Fact]
    public async Task Every_declared_recurring_job_registers_under_its_prefix_and_stale_declared_ones_are_pruned()
    {
        await using var platform = new PlatformServices();
        var providers = platform.Services.GetServices<IRecurringJobProvider>().ToList();
        var declared = providers.SelectMany(provider => provider.GetRecurringJobs()).ToList();
        var jobs = DispatchProxy.Create<IJobService, JobStore>();
        var store = (JobStore)(object)jobs;
        store.Stored.AddRange([new RecurringJobInfo { Id = "declared:gone" }, new RecurringJobInfo { Id = "by-hand" }]);

        var monitor = DispatchProxy.Create<IJobMonitor, JobStore>();
        ((JobStore)(object)monitor).Use(store);

        await new RecurringJobInstaller(providers, jobs, monitor, NullLogger<RecurringJobInstaller>.Instance).StartAsync(CancellationToken.None);

        Assert.Contains(declared, definition => definition.JobType == typeof(Zenvavel.Framework.Infrastructure.Storage.ChunkedUploadPurgeJob));
        var added = store.Calls.Where(call => call.Name == nameof(IJobService.AddOrUpdateRecurring)).ToList();
        Assert.Equal(declared.Select(definition => "declared:" + definition.Id).Order(), added.Select(call => (string)call.Args[0]!).Order());
        Assert.All(added, call => Assert.True(CronExpressions.LooksValid((string)call.Args[1]!)));
        Assert.Equal(["declared:gone"], store.Calls.Where(call => call.Name == nameof(IJobService.RemoveRecurringIfExists)).Select(call => (string)call.Args[0]!));
    }

    [Fact]
    public async Task The_geography_seed_links_cities_to_provinces_and_a_rerun_adds_nothing()
    {
        await using var platform = new PlatformServices();
        await using var scope = platform.Scope();
        var seeder = scope.ServiceProvider.GetRequiredService<GeographicRegionSeeder>();
        var regions = scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Set<GeographicRegion>();

        await seeder.SeedAsync();
        var count = await regions.CountAsync();
        var province = await regions.FirstAsync(region => region.Type == Framework.Core.Geography.GeographicRegionType.Province);
        var cities = await scope.ServiceProvider.GetRequiredService<Framework.Core.Geography.IGeographyService>().GetCitiesAsync(province.Id);

        Assert.NotEmpty(cities);
        await seeder.SeedAsync();
        Assert.Equal(count, await regions.CountAsync());
    }

    [Fact]
    public async Task A_developer_token_authenticates_until_revoked_or_expired_and_only_its_hash_is_kept()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        await using var platform = new PlatformServices(services => services.AddSingleton<TimeProvider>(time));
        await using var scope = platform.Scope();
        var tokens = scope.ServiceProvider.GetRequiredService<DeveloperTokenService>();

        Assert.Equal("developer.token_name", (await tokens.IssueAsync(" ", null, default)).Error.Code);
        var lasting = (await tokens.IssueAsync("ci", null, default)).Value;
        var brief = (await tokens.IssueAsync("brief", TimeSpan.FromHours(1), default)).Value;

        Assert.Equal(1, (await tokens.AuthenticateAsync(lasting.Secret, "127.0.0.1", default))?.UseCount);
        Assert.Null(await tokens.AuthenticateAsync(lasting.Secret[5..], null, default));
        time.Advance(TimeSpan.FromHours(2));
        Assert.Null(await tokens.AuthenticateAsync(brief.Secret, null, default));
        Assert.True((await tokens.RevokeAsync(lasting.Id, default)).IsSuccess);
        Assert.Null(await tokens.AuthenticateAsync(lasting.Secret, null, default));
    }

    [Fact]
    public async Task Guides_are_refused_while_the_site_is_unregistered_and_undeclared_topics_never_ask()
    {
        // The update service address is a setting; loopback port 1 answers nothing.
        await using var platform = new PlatformServices(services => services.Configure<UpdateOptions>(options => options.ServiceUrl = "http://127.0.0.1:1/"));
        await using var scope = platform.Scope();
        var guides = scope.ServiceProvider.GetRequiredService<IGuideLibrary>();

        Assert.Equal("guide.not_registered", (await guides.GetAsync(GuideAudience.Admin, "admin.dashboard")).Error.Code);
        Assert.False(await guides.IsAvailableAsync(GuideAudience.Admin, "admin.dashboard"));
        Assert.Equal("guide.undeclared", (await guides.GetAsync(GuideAudience.Admin, "admin.nothing.here")).Error.Code);
    }

    /// <summary>A durable job store that records what it is asked to do (stands in for Hangfire's).</summary>
    public class JobStore : DispatchProxy
    {
        private JobStore? _shared;

        public List<(string Name, object?[] Args)> Calls { get; } = [];

        public List<RecurringJobInfo> Stored { get; } = [];

        public void Use(JobStore shared) => _shared = shared;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
        {
            "get_IsDurable" => true,
            nameof(IJobMonitor.GetRecurringJobs) => (_shared ?? this).Stored,
            _ => Record(targetMethod, args ?? []),
        };

        private object? Record(MethodInfo method, object?[] args)
        {
            Calls.Add((method.Name, args));
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
