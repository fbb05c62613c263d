/*
 * Turns typed job requests into Hangfire jobs that all call JobDispatcher.ExecuteAsync with the
 * job's resolved name and a JSON payload. The public generic overloads differ only in timing. Each
 * one hands its job type, plus the serialized arguments or null when there are none, to a private
 * method. That method resolves the name through JobTypeResolver and picks a queue through
 * ResolveQueue. Recurring jobs go through IRecurringJobManager, while TriggerRecurring and
 * RecurringExists read the recurring job's storage hash directly through JobStorage.
 */
using System.Reflection;
using System.Text.Json;
using Hangfire;
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Infrastructure.Jobs.Hangfire;

internal sealed class HangfireJobService : IJobService
{
    /// <summary>
    /// Web defaults give camelCase property names; one shared instance is used for every payload.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    private readonly IBackgroundJobClient _client;
    private readonly IRecurringJobManager _recurringJobs;
    private readonly JobStorage _storage;
    private readonly JobTypeResolver _resolver;

    public HangfireJobService(
        IBackgroundJobClient client,
        IRecurringJobManager recurringJobs,
        JobStorage storage,
        JobTypeResolver resolver)
    {
        _client = client;
        _recurringJobs = recurringJobs;
        _storage = storage;
        _resolver = resolver;
    }

    public bool IsDurable => true;

    /// <summary>
    /// Overloads without arguments pass a null payload, while the TArgs overloads pass the JSON
    /// text of args.
    /// </summary>
    public string Enqueue<TJob>(string? queue = null) where TJob : class, IJob
        => Enqueue(typeof(TJob), null, queue);

    public string Enqueue<TJob, TArgs>(TArgs args, string? queue = null) where TJob : class, IJob<TArgs>
        => Enqueue(typeof(TJob), Serialize(args), queue);

    public string Schedule<TJob>(TimeSpan delay, string? queue = null) where TJob : class, IJob
        => Schedule(typeof(TJob), null, delay, queue);

    public string Schedule<TJob, TArgs>(TArgs args, TimeSpan delay, string? queue = null) where TJob : class, IJob<TArgs>
        => Schedule(typeof(TJob), Serialize(args), delay, queue);

    public string ScheduleAt<TJob>(DateTimeOffset runAt, string? queue = null) where TJob : class, IJob
        => ScheduleAt(typeof(TJob), null, runAt, queue);

    public string ScheduleAt<TJob, TArgs>(TArgs args, DateTimeOffset runAt, string? queue = null) where TJob : class, IJob<TArgs>
        => ScheduleAt(typeof(TJob), Serialize(args), runAt, queue);

    public string ContinueWith<TJob>(string parentJobId, string? queue = null) where TJob : class, IJob
        => ContinueWith(typeof(TJob), null, parentJobId, queue);

    public string ContinueWith<TJob, TArgs>(string parentJobId, TArgs args, string? queue = null) where TJob : class, IJob<TArgs>
        => ContinueWith(typeof(TJob), Serialize(args), parentJobId, queue);

    public void AddOrUpdateRecurring<TJob>(string recurringJobId, string cron, RecurringJobSettings? settings = null)
        where TJob : class, IJob
        => AddOrUpdateRecurring(typeof(TJob), null, recurringJobId, cron, settings);

    public void AddOrUpdateRecurring<TJob, TArgs>(string recurringJobId, TArgs args, string cron, RecurringJobSettings? settings = null)
        where TJob : class, IJob<TArgs>
        => AddOrUpdateRecurring(typeof(TJob), Serialize(args), recurringJobId, cron, settings);

    public void RemoveRecurringIfExists(string recurringJobId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recurringJobId);
        _recurringJobs.RemoveIfExists(recurringJobId);
    }

    public string? TriggerRecurring(string recurringJobId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recurringJobId);

        // A manager that implements the V2 interface returns the id of the job it creates
        // directly.
        if (_recurringJobs is IRecurringJobManagerV2 v2)
        {
            return v2.TriggerJob(recurringJobId);
        }

        // Other managers return nothing, so the id is inferred by reading LastJobId before and
        // after the trigger: 41 then 42 returns 42, while an unchanged 41, or no id at either
        // read, returns null.
        var before = LastJobId(recurringJobId);
        _recurringJobs.Trigger(recurringJobId);
        var after = LastJobId(recurringJobId);

        return string.Equals(before, after, StringComparison.Ordinal) ? null : after;
    }

    private string? LastJobId(string recurringJobId)
    {
        using var connection = _storage.GetConnection();
        // Recurring jobs are kept in a hash keyed by recurring-job: plus the id; a missing hash, a
        // missing LastJobId entry or a blank value all yield null.
        var entries = connection.GetAllEntriesFromHash($"recurring-job:{recurringJobId}");
        return entries is not null && entries.TryGetValue("LastJobId", out var id) && !string.IsNullOrWhiteSpace(id)
            ? id
            : null;
    }

    public bool RecurringExists(string recurringJobId)
    {
        // A blank id answers false without opening a storage connection.
        if (string.IsNullOrWhiteSpace(recurringJobId))
        {
            return false;
        }

        using var connection = _storage.GetConnection();
        var entries = connection.GetAllEntriesFromHash($"recurring-job:{recurringJobId}");
        // The job counts as existing only when the hash has at least one entry; a null or empty
        // hash counts as absent.
        return entries is { Count: > 0 };
    }

    /// <summary>
    /// A blank id returns false without calling the client; otherwise the client's own result is
    /// returned.
    /// </summary>
    public bool Delete(string jobId)
        => !string.IsNullOrWhiteSpace(jobId) && _client.Delete(jobId);

    public bool Requeue(string jobId)
        => !string.IsNullOrWhiteSpace(jobId) && _client.Requeue(jobId);

    private string Enqueue(Type jobType, string? payload, string? queue)
    {
        var jobName = _resolver.GetName(jobType);
        var targetQueue = ResolveQueue(jobType, queue);
        // The lambda is captured as an expression, so jobName and payload are stored with the job
        // and passed to the dispatcher when it runs.
        return _client.Enqueue<JobDispatcher>(targetQueue, dispatcher => dispatcher.ExecuteAsync(jobName, payload, null, CancellationToken.None));
    }

    /// <summary>
    /// The delay is relative to the time of the call, while ScheduleAt below takes an absolute
    /// time; both resolve the name and queue the same way.
    /// </summary>
    private string Schedule(Type jobType, string? payload, TimeSpan delay, string? queue)
    {
        var jobName = _resolver.GetName(jobType);
        var targetQueue = ResolveQueue(jobType, queue);
        return _client.Schedule<JobDispatcher>(targetQueue, dispatcher => dispatcher.ExecuteAsync(jobName, payload, null, CancellationToken.None), delay);
    }

    private string ScheduleAt(Type jobType, string? payload, DateTimeOffset runAt, string? queue)
    {
        var jobName = _resolver.GetName(jobType);
        var targetQueue = ResolveQueue(jobType, queue);
        return _client.Schedule<JobDispatcher>(targetQueue, dispatcher => dispatcher.ExecuteAsync(jobName, payload, null, CancellationToken.None), runAt);
    }

    private string ContinueWith(Type jobType, string? payload, string parentJobId, string? queue)
    {
        // A blank parent id throws before the job name is resolved.
        ArgumentException.ThrowIfNullOrWhiteSpace(parentJobId);

        var jobName = _resolver.GetName(jobType);
        var targetQueue = ResolveQueue(jobType, queue);
        return _client.ContinueJobWith<JobDispatcher>(
            parentJobId,
            targetQueue,
            dispatcher => dispatcher.ExecuteAsync(jobName, payload, null, CancellationToken.None));
    }

    private void AddOrUpdateRecurring(Type jobType, string? payload, string recurringJobId, string cron, RecurringJobSettings? settings)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recurringJobId);
        ArgumentException.ThrowIfNullOrWhiteSpace(cron);

        var jobName = _resolver.GetName(jobType);
        var queue = ResolveQueue(jobType, settings?.Queue);
        // The time zone defaults to the local zone. Only an explicit RunMissedOccurrence of false
        // picks Ignorable; null settings, a null flag or true all pick Relaxed.
        var options = new RecurringJobOptions
        {
            QueueName = queue,
            TimeZone = settings?.TimeZone ?? TimeZoneInfo.Local,
            MisfireHandling = settings?.RunMissedOccurrence == false
                ? MisfireHandlingMode.Ignorable
                : MisfireHandlingMode.Relaxed
        };

        _recurringJobs.AddOrUpdate<JobDispatcher>(recurringJobId, queue, dispatcher => dispatcher.ExecuteAsync(jobName, payload, null, CancellationToken.None), cron, options);
    }

    private static string ResolveQueue(Type jobType, string? queue)
    {
        // An explicit queue wins and is normalized. Otherwise a JobQueueAttribute declared
        // directly on the job type is used as written; because inherit is false, an attribute on a
        // base class is ignored. With neither, the queue is "default".
        if (!string.IsNullOrWhiteSpace(queue))
        {
            return JobQueues.Normalize(queue);
        }

        var attribute = jobType.GetCustomAttribute<JobQueueAttribute>(inherit: false);
        return attribute?.Queue ?? "default";
    }

    /// <summary>
    /// Serializing a null args value gives the text null, not a null payload.
    /// </summary>
    private static string? Serialize<TArgs>(TArgs args)
        => JsonSerializer.Serialize(args, SerializerOptions);
}
