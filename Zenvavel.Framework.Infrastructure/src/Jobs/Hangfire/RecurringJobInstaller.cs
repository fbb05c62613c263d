using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Scheduling;

namespace Zenvavel.Framework.Infrastructure.Jobs.Hangfire;

/// <summary>
/// Registers the recurring jobs that modules declare, and removes the ones that are no longer declared.
/// </summary>
/// <remarks>
/// Registration runs at startup. Hosts without durable job storage skip it entirely.
///
/// Jobs are stored under the prefix <see cref="DeclaredPrefix"/> so that pruning can tell them apart from
/// anything registered by hand. A module that disappears from the host simply stops declaring its schedule,
/// and the stale entry is cleaned up here rather than accumulating forever in the store.
/// </remarks>
internal sealed class RecurringJobInstaller : IHostedService
{
    /// <summary>
    /// Prefix applied to the identifier of every job this installer registers. Jobs registered through
    /// <see cref="IJobService"/> directly do not carry it, and pruning leaves them untouched.
    /// </summary>
    public const string DeclaredPrefix= "declared:";

    private readonly IEnumerable<IRecurringJobProvider> _providers;
    private readonly IJobService _jobs;
    private readonly IJobMonitor _monitor;
    private readonly ILogger<RecurringJobInstaller> _logger;

    public RecurringJobInstaller(
        IEnumerable<IRecurringJobProvider> providers,
        IJobService jobs,
        IJobMonitor monitor,
        ILogger<RecurringJobInstaller> logger)
    {
        _providers = providers;
        _jobs = jobs;
        _monitor= monitor;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The in-process service only logs a warning for each recurring registration. Pruning
        // would have nothing stored to compare against.
        if (!_jobs.IsDurable) {
            return Task.CompletedTask;
        }

        // Only identifiers registered during this start survive pruning.
        var declared= new HashSet<string>(StringComparer.Ordinal);

        foreach (IRecurringJobProvider provider in _providers) {
            foreach (RecurringJobDefinition definition in provider.GetRecurringJobs()) {
                // A definition that fails to install adds nothing here. An entry already stored
                // under its identifier is therefore pruned below.
                string? id= Install(definition);
                if (id is not null) {
                    declared.Add(id);
                }
            }
        }

        // Must run after every provider has installed, or freshly registered jobs would be
        // removed.
        Prune(declared);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private string? Install(RecurringJobDefinition definition)
    {
        // For example, a definition "cleanup" is stored as "declared:cleanup".
        string id= DeclaredPrefix + definition.Id;

        // Checked before reflection, because MakeGenericMethod would throw for a type that breaks
        // the IJob constraint.
        if (!typeof(IJob).IsAssignableFrom(definition.JobType)) {
            _logger.LogError("Recurring job '{JobId}' declares {JobType}, which does not implement IJob.",
                definition.Id, definition.JobType.FullName);
            return null;
        }

        // A disabled recurring job is still registered, but under a schedule that never runs, so that enabling
        // it again is a configuration change rather than a code change. Removing it would lose that.
        string cron= definition.Enabled ? definition.Cron : "0 0 31 2 *";

        // Validation happens after substitution. A disabled job is therefore checked against the
        // never-running schedule, not against its declared expression.
        if (!CronExpressions.LooksValid(cron)) {
            _logger.LogError("Recurring job '{JobId}' declares an unusable cron expression '{Cron}'.", definition.Id, cron);
            return null;
        }

        try {
            // The parameter list selects the overload without job arguments. The job type is only
            // known at run time, hence MakeGenericMethod.
            System.Reflection.MethodInfo method= typeof(IJobService)
                .GetMethod(nameof(IJobService.AddOrUpdateRecurring), new[] { typeof(string), typeof(string), typeof(RecurringJobSettings) })!
                .MakeGenericMethod(definition.JobType);

            method.Invoke(_jobs, new object?[]
            {
                id,
                cron,
                new RecurringJobSettings
                {
                    Queue= definition.Queue,
                    TimeZone= definition.TimeZone,
                    RunMissedOccurrence= definition.RunMissedOccurrence,
                },
            });

            _logger.LogInformation("Recurring job '{JobId}' registered ({Cron}).", definition.Id, cron);
            return id;
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            _logger.LogError(ex, "Could not register recurring job '{JobId}'.", definition.Id);
            return null;
        }
    }

    private void Prune(HashSet<string> declared)
    {
        foreach (RecurringJobInfo job in _monitor.GetRecurringJobs()) {
            // Ordinal prefix match. Identifiers registered by hand never carry the prefix and are
            // left alone.
            if (!job.Id.StartsWith(DeclaredPrefix, StringComparison.Ordinal) || declared.Contains(job.Id)) {
                continue;
            }

            _jobs.RemoveRecurringIfExists(job.Id);
            _logger.LogInformation("Recurring job '{JobId}' was removed: nothing declares it any more.", job.Id);
        }
    }
}
