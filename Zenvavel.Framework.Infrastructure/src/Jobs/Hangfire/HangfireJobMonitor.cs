/*
 * Reads Hangfire's storage to report job statistics, recurring jobs, servers and recent failures,
 * mapping each Hangfire record into the framework's own info types. Each public query catches any
 * exception except OutOfMemoryException, logs a warning and returns an empty result, so a storage
 * outage shows up as empty data rather than an error. Display names come from the Describe
 * helpers, which ask the JobTypeResolver for a friendly name based on the stored job name. All
 * stored times pass through ToOffset to become UTC offsets.
 */
using Hangfire;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Infrastructure.Jobs.Hangfire;

internal sealed class HangfireJobMonitor : IJobMonitor
{
    private readonly JobStorage _storage;
    private readonly JobTypeResolver _resolver;
    private readonly ILogger<HangfireJobMonitor> _logger;

    public HangfireJobMonitor(JobStorage storage, JobTypeResolver resolver, ILogger<HangfireJobMonitor> logger)
    {
        _storage = storage;
        _resolver = resolver;
        _logger = logger;
    }

    /// <summary>
    /// Reported as available unconditionally; NullJobMonitor is the counterpart that answers false.
    /// </summary>
    public bool IsAvailable => true;

    public JobStatistics GetStatistics()
    {
        try
        {
            var monitor = _storage.GetMonitoringApi();
            var stats = monitor.GetStatistics();
            // Retries is nullable in Hangfire's statistics and is reported as 0 when missing; the
            // other counts are copied as they are.
            return new JobStatistics
            {
                Enqueued = stats.Enqueued,
                Scheduled = stats.Scheduled,
                Processing = stats.Processing,
                Succeeded = stats.Succeeded,
                Failed = stats.Failed,
                Deleted = stats.Deleted,
                Retries = stats.Retries ?? 0,
                Recurring = stats.Recurring,
                Servers = stats.Servers,
                Queues = stats.Queues
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed read yields JobStatistics.Empty rather than an exception, so callers cannot
            // tell an empty system from an unreachable one.
            _logger.LogWarning(ex, "Could not read job statistics.");
            return JobStatistics.Empty;
        }
    }

    public IReadOnlyList<RecurringJobInfo> GetRecurringJobs()
    {
        try
        {
            // The connection is disposed when the method returns; ToArray runs the whole query
            // first, so the returned array no longer depends on it.
            using var connection = _storage.GetConnection();

            // Jobs with no next execution sort last because null is replaced by DateTime.MaxValue;
            // Error falls back to the load exception's message when Hangfire recorded no error
            // text.
            return connection.GetRecurringJobs()
                .OrderBy(job => job.NextExecution ?? DateTime.MaxValue)
                .Select(job => new RecurringJobInfo
                {
                    Id = job.Id,
                    Cron = job.Cron,
                    Queue = job.Queue,
                    DisplayName = Describe(job),
                    NextExecutionUtc = ToOffset(job.NextExecution),
                    LastExecutionUtc = ToOffset(job.LastExecution),
                    LastJobState = job.LastJobState,
                    TimeZoneId = job.TimeZoneId,
                    Error = job.Error ?? job.LoadException?.Message
                })
                .ToArray();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogWarning(ex, "Could not read recurring jobs.");
            return [];
        }
    }

    public IReadOnlyList<JobServerInfo> GetServers()
    {
        try
        {
            // Server queues are copied into a new array, or an empty one when Hangfire gives none;
            // StartedAt is not nullable, so it is tagged as UTC directly instead of going through
            // ToOffset.
            return _storage.GetMonitoringApi().Servers()
                .Select(server => new JobServerInfo
                {
                    Name = server.Name,
                    WorkerCount = server.WorkersCount,
                    Queues = server.Queues?.Count > 0 ? [.. server.Queues] : [],
                    StartedAtUtc = new DateTimeOffset(DateTime.SpecifyKind(server.StartedAt, DateTimeKind.Utc)),
                    HeartbeatUtc = ToOffset(server.Heartbeat)
                })
                .ToArray();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogWarning(ex, "Could not read job servers.");
            return [];
        }
    }

    public IReadOnlyList<FailedJobInfo> GetFailedJobs(int count = 10)
    {
        // The requested count is kept within 1 to 100, so 0 becomes 1 and 500 becomes 100, and
        // then the first page is read starting at offset 0.
        var take = Math.Clamp(count, 1, 100);

        try
        {
            var monitor = _storage.GetMonitoringApi();
            // An entry whose value is null still produces a record, with the job id set, an empty
            // display name and null time, reason and message.
            return monitor.FailedJobs(0, take)
                .Select(entry => new FailedJobInfo
                {
                    JobId = entry.Key,
                    DisplayName = Describe(entry.Value?.Job),
                    FailedAtUtc = ToOffset(entry.Value?.FailedAt),
                    Reason = entry.Value?.Reason,
                    ExceptionMessage = entry.Value?.ExceptionMessage
                })
                .ToArray();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogWarning(ex, "Could not read failed jobs.");
            return [];
        }
    }

    /// <summary>
    /// A recurring job whose method could not be loaded has no Job, so its id is shown instead.
    /// </summary>
    private string Describe(RecurringJobDto job)
        => job.Job is null ? job.Id : Describe(job.Job);

    /// <summary>
    /// Falls back to the method name when there is no usable first argument, and to an empty string
    /// when the job itself is null, so the fallback is never null.
    /// </summary>
    private string Describe(global::Hangfire.Common.Job? job)
    {
        // The first argument is the job name passed to JobDispatcher.
        if (job?.Args is { Count: > 0 } args && args[0] is string jobName && !string.IsNullOrWhiteSpace(jobName))
        {
            return _resolver.GetDisplayName(jobName);
        }

        return job?.Method?.Name ?? string.Empty;
    }

    /// <summary>
    /// Treats the stored value as UTC whatever its Kind, so 10:00 becomes 10:00 +00:00; null stays
    /// null.
    /// </summary>
    private static DateTimeOffset? ToOffset(DateTime? value)
        => value is null ? null : new DateTimeOffset(DateTime.SpecifyKind(value.Value, DateTimeKind.Utc));
}
