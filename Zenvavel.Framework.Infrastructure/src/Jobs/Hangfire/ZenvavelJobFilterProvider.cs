using System.Collections.Concurrent;
using System.Reflection;
using Hangfire;
using Hangfire.Client;
using Hangfire.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Infrastructure.Jobs.Hangfire;

/// <summary>
/// The project's behaviour for every job, applied without changing the job's type or the name it is
/// recorded under:
/// <list type="bullet">
///   <item><description>Retries (<see cref="AutomaticRetryAttribute"/>) with a bounded backoff, overridable per job type.</description></item>
///   <item><description>Singleton execution (<see cref="DisableConcurrentExecutionAttribute"/>) where <see cref="JobSingletonAttribute"/> is declared.</description></item>
///   <item><description>The current site is recorded on the job when it is created.</description></item>
/// </list>
/// </summary>
internal sealed class ZenvavelJobFilterProvider : IJobFilterProvider
{
    private readonly JobTypeResolver _resolver;
    private readonly IOptions<JobsOptions> _options;
    private readonly IServiceProvider _services;
    private readonly ConcurrentDictionary<string, JobFilter[]> _cache;

    public ZenvavelJobFilterProvider(JobTypeResolver resolver, IOptions<JobsOptions> options, IServiceProvider services)
    {
        _resolver= resolver;
        _options= options;
        _services= services;
        _cache= new ConcurrentDictionary<string, JobFilter[]>(StringComparer.Ordinal);
    }

    /// <summary>Parameter holding the number of attempts a job is allowed. See <see cref="AttemptBudgetFilter"/>.</summary>
    public const string MaxAttemptsParameter= "ZenvavelMaxAttempts";

    public IEnumerable<JobFilter> GetFilters(Job job)
    {
        // Filters only apply to jobs run through JobDispatcher whose first argument is the job
        // name. Any other job gets none, which is why the cache can be keyed by that name alone.
        if (job is null || job.Type != typeof(JobDispatcher) || job.Args.Count == 0 || job.Args[0] is not string jobName || string.IsNullOrWhiteSpace(jobName)) {
            return Array.Empty<JobFilter>();
        }

        // Built once per job name and kept for the provider's lifetime. Later option or attribute
        // changes do not reach names already built, and a name that failed to resolve keeps the
        // defaults.
        return _cache.GetOrAdd(jobName, Build);
    }

    private JobFilter[] Build(string jobName)
    {
        JobsOptions options= _options.Value;
        // Counts every run, including the first, and is never below 1. For example, RetryAttempts
        // 3 means one run plus two retries.
        int attempts= Math.Max(1, options.RetryAttempts);
        int[] delays= options.RetryDelaysInSeconds is { Length: > 0 } configured
            ? configured
            : new[] { 30, 120, 600 };

        JobSingletonAttribute? singleton= null;
        // When the name does not resolve, the configured retry settings apply and the job is not
        // made a singleton.
        if (_resolver.TryResolve(jobName, out Type? jobType)) {
            JobRetryAttribute? declaredRetry= jobType!.GetCustomAttribute<JobRetryAttribute>(inherit: false);
            if (declaredRetry is not null) {
                // A declared attempt count replaces the configured one. Declared delays replace
                // the configured ones only when at least one delay is given.
                attempts= Math.Max(1, declaredRetry.Attempts);
                delays= declaredRetry.DelaysInSeconds is { Length: > 0 } declaredDelays ? declaredDelays : delays;
            }
            singleton= jobType.GetCustomAttribute<JobSingletonAttribute>(inherit: false);
        }

        // Hangfire's Attempts counts retries after the first run, hence attempts - 1. A budget of
        // 1 means no retry. Fail leaves an exhausted job in the failed state instead of deleting
        // it.
        var filters= new List<JobFilter>(capacity: 3)
        {
            new(
                instance: new AutomaticRetryAttribute
                {
                    Attempts= attempts - 1,
                    DelaysInSeconds= delays,
                    OnAttemptsExceeded= AttemptsExceededAction.Fail,
                    LogEvents= false,
                },
                scope: JobFilterScope.Type,
                order: null),
            new(
                instance: new AttemptBudgetFilter(attempts),
                scope: JobFilterScope.Type,
                order: null),
            new(
                instance: new SiteJobFilter(_services),
                scope: JobFilterScope.Type,
                order: null),
        };

        if (singleton is not null) {
            filters.Add(new JobFilter(
                instance: new DisableConcurrentExecutionAttribute(Math.Max(1, singleton.TimeoutSeconds)),
                scope: JobFilterScope.Type,
                order: null));
        }

        return filters.ToArray();
    }

    /// <summary>
    /// Records the number of attempts a job is allowed on the job when it is created.
    /// </summary>
    private sealed class AttemptBudgetFilter : IClientFilter
    {
        private readonly int _attempts;

        public AttemptBudgetFilter(int attempts)
        {
            _attempts= attempts;
        }

        public void OnCreating(CreatingContext context)
        {
            ArgumentNullException.ThrowIfNull(context);
            // The budget in force when the job was created travels with the job.
            context.SetJobParameter(MaxAttemptsParameter, _attempts);
        }

        public void OnCreated(CreatedContext context)
        {
        }
    }
}

/// <summary>Records the current site on a job when it is created.</summary>
internal sealed class SiteJobFilter : IClientFilter
{
    private readonly IServiceProvider _services;

    public SiteJobFilter(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>Job parameter holding the site identifier.</summary>
    public const string SiteParameter= "ZenvavelSiteId";

    public void OnCreating(CreatingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // If no accessor is registered, or no site is current, the job is created without a site
        // parameter.
        ISiteContext? site= _services.GetService<ISiteContextAccessor>()?.Current;
        if (site is not null) {
            context.SetJobParameter(SiteParameter, site.SiteId);
        }
    }

    public void OnCreated(CreatedContext context)
    {
    }
}
