/*
 * Runs jobs inside the current process and keeps nothing beyond it. Immediate work becomes a
 * delegate that builds the job from the services the background queue supplies. Delayed work waits
 * on a timer task and then takes that same path. Recurring, delete and requeue calls report that
 * nothing was done. Every job identifier returned is an empty string, and the queue argument is
 * never used to route work.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Infrastructure.Jobs.Hangfire;

/// <summary>
/// An in-process <see cref="IJobService"/> used when no durable job storage is configured.
/// </summary>
/// <remarks>
/// Queued jobs are handed to an in-memory background queue, and scheduled jobs are held in memory until they
/// are due. Continuations do not wait for their parent, and recurring schedules are ignored.
/// </remarks>
internal sealed class TransientJobService : IJobService
{
    private readonly BackgroundJobQueue _queue;
    private readonly ILogger<TransientJobService> _logger;

    public TransientJobService(BackgroundJobQueue queue, ILogger<TransientJobService> logger)
    {
        _queue = queue;
        _logger= logger;
    }

    public bool IsDurable => false;

    public string Enqueue<TJob>(string? queue= null)
        where TJob : class, IJob
    {
        // The job arrives as object, so it is cast back to IJob here; the queue argument is
        // dropped.
        return Run(typeof(TJob), (job, context, token) => ((IJob)job).ExecuteAsync(context, token));
    }

    public string Enqueue<TJob, TArgs>(TArgs args, string? queue= null)
        where TJob : class, IJob<TArgs>
    {
        return Run(typeof(TJob), (job, context, token) => ((IJob<TArgs>)job).ExecuteAsync(args, context, token));
    }

    public string Schedule<TJob>(TimeSpan delay, string? queue= null)
        where TJob : class, IJob
    {
        return After(delay, () => Enqueue<TJob>(queue));
    }

    public string Schedule<TJob, TArgs>(TArgs args, TimeSpan delay, string? queue= null)
        where TJob : class, IJob<TArgs>
    {
        return After(delay, () => Enqueue<TJob, TArgs>(args, queue));
    }

    public string ScheduleAt<TJob>(DateTimeOffset runAt, string? queue= null)
        where TJob : class, IJob
    {
        // Remaining clamps a past time to zero, so After queues it at once: a runAt five minutes
        // ago gives minus five minutes, then zero.
        return Schedule<TJob>(Remaining(runAt), queue);
    }

    public string ScheduleAt<TJob, TArgs>(TArgs args, DateTimeOffset runAt, string? queue= null)
        where TJob : class, IJob<TArgs>
    {
        return Schedule<TJob, TArgs>(args, Remaining(runAt), queue);
    }

    public string ContinueWith<TJob>(string parentJobId, string? queue= null)
        where TJob : class, IJob
    {
        // parentJobId is not consulted, so the child can run before its parent or even if the
        // parent fails.
        return Enqueue<TJob>(queue);
    }

    public string ContinueWith<TJob, TArgs>(string parentJobId, TArgs args, string? queue= null)
        where TJob : class, IJob<TArgs>
    {
        return Enqueue<TJob, TArgs>(args, queue);
    }

    public void AddOrUpdateRecurring<TJob>(string recurringJobId, string cron, RecurringJobSettings? settings= null)
        where TJob : class, IJob
    {
        WarnRecurring(recurringJobId, cron);
    }

    public void AddOrUpdateRecurring<TJob, TArgs>(string recurringJobId, TArgs args, string cron, RecurringJobSettings? settings= null)
        where TJob : class, IJob<TArgs>
    {
        WarnRecurring(recurringJobId, cron);
    }

    public void RemoveRecurringIfExists(string recurringJobId)
    {
    }

    public string? TriggerRecurring(string recurringJobId)
    {
        _logger.LogWarning(
            "Recurring job '{JobId}' cannot be triggered: no durable job storage is configured.", recurringJobId);
        return null;
    }

    /// <summary>
    /// Recurring schedules are never stored, so none can exist.
    /// </summary>
    public bool RecurringExists(string recurringJobId) => false;

    public bool Delete(string jobId) => false;

    public bool Requeue(string jobId) => false;

    private string Run(Type jobType, Func<object, IJobContext, CancellationToken, Task> invoke)
    {
        // No store assigns an identifier, so JobId stays empty; this one context is shared by the
        // delegate when it runs.
        var context= new JobContext
        {
            JobId= string.Empty,
            JobName= jobType.Name,
        };

        // The ValueTask is converted and discarded, so this method returns without waiting for the
        // queue to accept the item; CancellationToken.None means the caller cannot cancel that
        // hand-off.
        _queue.EnqueueAsync(
            (services, cancellationToken) =>
            {
                // A fresh instance is built on each run, with constructor arguments resolved from
                // the provider the queue passes in.
                object job= ActivatorUtilities.CreateInstance(services, jobType);
                return invoke(job, context, cancellationToken);
            },
            CancellationToken.None).AsTask();

        return string.Empty;
    }

    // Holds the work in memory until it is due. Work pending when the host stops has no place to go but
    // memory, and is lost with the process; that is the accepted cost of running without durable storage.
    private string After(TimeSpan delay, Func<string> enqueue)
    {
        if (delay <= TimeSpan.Zero) {
            return enqueue();
        }

        // Task.Delay has no token, so stopping the host does not cancel a pending delay.
        _ = Task.Run(async () =>
        {
            try {
                await Task.Delay(delay).ConfigureAwait(false);
                enqueue();
            } catch (Exception ex) {
                // Only failures to queue land here; failures of the job itself surface later,
                // inside the background queue.
                _logger.LogError(ex, "A delayed in-process job could not be queued.");
            }
        });

        return string.Empty;
    }

    private static TimeSpan Remaining(DateTimeOffset runAt)
    {
        // Subtracting DateTimeOffset values compares instants, so the offset that runAt carries
        // does not change the result.
        TimeSpan remaining= runAt - DateTimeOffset.UtcNow;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    private void WarnRecurring(string recurringJobId, string cron)
    {
        _logger.LogWarning(
            "Recurring job '{JobId}' ({Cron}) was ignored: no durable job storage is configured.",
            recurringJobId, cron);
    }
}
