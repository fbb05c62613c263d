using System;
using System.Threading;
using Hangfire;
using Hangfire.Common;
using Hangfire.SqlServer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Infrastructure.Jobs.Hangfire;

public static class JobsServiceCollectionExtensions
{
    /// <summary>
    /// Registers the job scheduler: <see cref="IJobService"/> and <see cref="IJobMonitor"/> over a
    /// Hangfire <c>SqlServerStorage</c> in the application database, the server that runs them on
    /// apps with <see cref="JobsOptions.ProcessJobs"/> set, and the recurring job installer. The
    /// <c>Zenvavel:Jobs</c> section is bound into <see cref="JobsOptions"/> here.
    /// </summary>
    /// <remarks>
    /// When <see cref="JobsOptions.Enabled"/> is false or the <c>zenvavel</c> connection string is
    /// missing, it falls back to <see cref="TransientJobService"/> and <see cref="NullJobMonitor"/>,
    /// so call sites still resolve an <see cref="IJobService"/> where the scheduler isn't configured.
    /// </remarks>
    public static IServiceCollection AddZenvavelJobs(
        this IServiceCollection services,
        IConfiguration? configuration = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Without configuration, default options apply and no connection string exists, so the
        // fallback services are registered.
        if (configuration is not null)
        {
            services.Configure<JobsOptions>(configuration.GetSection("Zenvavel:Jobs"));
        }

        // Ensures IOptions<JobsOptions> resolves even when no section was bound.
        services.AddOptions<JobsOptions>();
        services.TryAddSingleton<JobTypeResolver>();

        // Registration choices are made from raw configuration now, not from IOptions. Later
        // Configure<JobsOptions> calls cannot change which services get registered.
        JobsOptions options = ReadOptions(configuration);
        string? connectionString = configuration?.GetConnectionString("zenvavel");

        // Both settings are needed for real scheduling. TryAdd lets a service registered earlier
        // take precedence.
        if (!options.Enabled || string.IsNullOrWhiteSpace(connectionString))
        {
            services.TryAddSingleton<IJobService, TransientJobService>();
            services.TryAddSingleton<IJobMonitor, NullJobMonitor>();
            return services;
        }

        services.TryAddScoped<JobDispatcher>();
        services.TryAddSingleton<ZenvavelJobFilterProvider>();
        services.TryAddSingleton<JobLoggingFilter>();

        // Storage lives in the application database, in the configured schema.
        services.AddHangfire((provider, config) =>
        {
            // Out-of-range settings are clamped. InvisibilityTimeoutMinutes 0 becomes one minute,
            // JobExpirationDays -3 becomes one day, and a negative poll interval becomes zero.
            config
                .SetDataCompatibilityLevel(CompatibilityLevel.Version_180)
                .UseSimpleAssemblyNameTypeSerializer()
                .UseIgnoredAssemblyVersionTypeResolver()
                .UseRecommendedSerializerSettings()
                .UseSqlServerStorage(
                    connectionString,
                    new SqlServerStorageOptions
                    {
                        SchemaName = string.IsNullOrWhiteSpace(options.SchemaName)
                            ? "Hangfire"
                            : options.SchemaName,

                        // Creates/upgrades Hangfire's own tables in that schema at startup.
                        PrepareSchemaIfNecessary = true,
                        QueuePollInterval = TimeSpan.FromSeconds(Math.Max(0, options.QueuePollIntervalSeconds)),
                        SlidingInvisibilityTimeout = TimeSpan.FromMinutes(Math.Max(1, options.InvisibilityTimeoutMinutes)),
                        UseRecommendedIsolationLevel = true,
                        DisableGlobalLocks = true,
                        CommandBatchMaxTimeout = TimeSpan.FromMinutes(5),
                    })
                .WithJobExpirationTimeout(TimeSpan.FromDays(Math.Max(1, options.JobExpirationDays)));

            // The global filters are added once per process, however often this delegate runs.
            if (System.Threading.Interlocked.Exchange(ref _filtersRegistered, 1) == 0)
            {
                // Filters come from whichever provider first runs this delegate. Instances from
                // any later provider are never added.
                GlobalJobFilters.Filters.Add(provider.GetRequiredService<JobLoggingFilter>());
                JobFilterProviders.Providers.Add(provider.GetRequiredService<ZenvavelJobFilterProvider>());
            }
        });

        services.TryAddSingleton<IJobService, HangfireJobService>();
        services.TryAddSingleton<IJobMonitor, HangfireJobMonitor>();

        // Without ProcessJobs this process can still enqueue and monitor jobs but never runs them.
        if (options.ProcessJobs)
        {
            services.AddHostedService<JobServerHostedService>();
        }

        // Installs the recurring jobs at startup.
        services.AddHostedService<RecurringJobInstaller>();

        return services;
    }

    // Set once the global filters have been registered.
    private static int _filtersRegistered;

    /// <summary>
    /// Reads only what registration and storage need. Queue, worker and shutdown settings come from
    /// IOptions when the server starts.
    /// </summary>
    private static JobsOptions ReadOptions(IConfiguration? configuration)
    {
        JobsOptions options = new();
        if (configuration is null)
        {
            return options;
        }

        IConfigurationSection section = configuration.GetSection("Zenvavel:Jobs");
        options.Enabled = ReadBool(section, nameof(JobsOptions.Enabled), options.Enabled);
        options.ProcessJobs = ReadBool(section, nameof(JobsOptions.ProcessJobs), options.ProcessJobs);
        // An empty schema value keeps the default.
        options.SchemaName = section[nameof(JobsOptions.SchemaName)] is { Length: > 0 } schema
            ? schema
            : options.SchemaName;
        options.JobExpirationDays = ReadInt(section, nameof(JobsOptions.JobExpirationDays), options.JobExpirationDays);
        options.InvisibilityTimeoutMinutes = ReadInt(section, nameof(JobsOptions.InvisibilityTimeoutMinutes), options.InvisibilityTimeoutMinutes);
        options.QueuePollIntervalSeconds = ReadInt(section, nameof(JobsOptions.QueuePollIntervalSeconds), options.QueuePollIntervalSeconds);

        return options;
    }

    /// <summary>
    /// Absent or unparseable values keep the fallback: "yes" leaves a bool unchanged, and "1.5"
    /// leaves an int unchanged.
    /// </summary>
    private static bool ReadBool(IConfiguration section, string key, bool fallback) =>
        bool.TryParse(section[key], out bool value) ? value : fallback;

    private static int ReadInt(IConfiguration section, string key, int fallback) =>
        int.TryParse(section[key], out int value) ? value : fallback;
}
