using System;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.States;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Framework.Infrastructure.Jobs.Hangfire;

/// <summary>
/// Logs how long each job ran, a warning when a job throws, and an error when a job is about to
/// move into the <c>Failed</c> state.
/// </summary>
/// <remarks>
/// Registered as a global filter (<c>GlobalJobFilters.Filters.Add</c>) rather than on any one job,
/// so it observes every job.
/// </remarks>
internal sealed class JobLoggingFilter : IServerFilter, IElectStateFilter
{
    private ILogger<JobLoggingFilter> _logger;

    private const string StopwatchKey = "ZenvavelJobStopwatch";

    public JobLoggingFilter(ILogger<JobLoggingFilter> logger)
    {
        _logger = logger;
    }

    public void OnPerforming(PerformingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The filter is one instance shared by all jobs, so the stopwatch lives in the job's own
        // Items, not in a field.
        context.Items[StopwatchKey] = System.Diagnostics.Stopwatch.StartNew();
    }

    public void OnPerformed(PerformedContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Without a stored stopwatch, for example when OnPerforming never ran, zero ms is logged
        // instead of throwing.
        TimeSpan elapsed = context.Items.TryGetValue(StopwatchKey, out object? raw) && raw is System.Diagnostics.Stopwatch stopwatch
            ? stopwatch.Elapsed
            : TimeSpan.Zero;

        if (context.Exception is null)
        {
            _logger.LogDebug(
                "Job {JobName} ({JobId}) finished in {ElapsedMs} ms.",
                Describe(context.BackgroundJob.Job),
                context.BackgroundJob.Id,
                (long)elapsed.TotalMilliseconds);
            return;
        }

        // Logged as a warning rather than an error: a job that throws is retried, and a job that
        // exhausts its retries is elected into Failed and reported once below rather than each
        // attempt.
        _logger.LogWarning(
            context.Exception,
            "Job {JobName} ({JobId}) threw after {ElapsedMs} ms.",
            Describe(context.BackgroundJob.Job),
            context.BackgroundJob.Id,
            (long)elapsed.TotalMilliseconds);
    }

    public void OnStateElection(ElectStateContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The exception is read from the candidate failed state.
        if (context.CandidateState is not FailedState failed)
        {
            return;
        }

        _logger.LogError(
            failed.Exception,
            "Job {JobName} ({JobId}) failed and will not be retried.",
            Describe(context.BackgroundJob?.Job),
            context.BackgroundJob?.Id);
    }

    /// <summary>
    /// Reads the registered job name <see cref="JobDispatcher"/> was enqueued with out of the first
    /// job argument, falling back to the job type's name.
    /// </summary>
    private static string Describe(Job? job)
    {
        // For dispatcher jobs Args[0] is the registered job name. Any job whose first argument is
        // a non-blank string is named by that string.
        if (job?.Args is { Count: > 0 } args && args[0] is string name && !string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        // A null job is logged as "unknown".
        return job?.Type.Name ?? "unknown";
    }
}
