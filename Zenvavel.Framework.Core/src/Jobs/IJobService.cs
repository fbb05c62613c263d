namespace Zenvavel.Framework.Core.Jobs;

/// <summary>Queues, schedules and manages jobs, durably when job storage is configured.</summary>
public interface IJobService
{
    /// <summary>False when jobs live only in memory and are lost with the process.</summary>
    bool IsDurable { get; }

    string Enqueue<TJob>(string? queue = null) where TJob : class, IJob;

    string Enqueue<TJob, TArgs>(TArgs args, string? queue = null) where TJob : class, IJob<TArgs>;

    string Schedule<TJob>(TimeSpan delay, string? queue = null) where TJob : class, IJob;

    string Schedule<TJob, TArgs>(TArgs args, TimeSpan delay, string? queue = null) where TJob : class, IJob<TArgs>;

    string ScheduleAt<TJob>(DateTimeOffset runAt, string? queue = null) where TJob : class, IJob;

    string ScheduleAt<TJob, TArgs>(TArgs args, DateTimeOffset runAt, string? queue = null) where TJob : class, IJob<TArgs>;

    string ContinueWith<TJob>(string parentJobId, string? queue = null) where TJob : class, IJob;

    string ContinueWith<TJob, TArgs>(string parentJobId, TArgs args, string? queue = null) where TJob : class, IJob<TArgs>;

    void AddOrUpdateRecurring<TJob>(string recurringJobId, string cron, RecurringJobSettings? settings = null)
        where TJob : class, IJob;

    void AddOrUpdateRecurring<TJob, TArgs>(string recurringJobId, TArgs args, string cron, RecurringJobSettings? settings = null)
        where TJob : class, IJob<TArgs>;

    void RemoveRecurringIfExists(string recurringJobId);

    /// <summary>Runs a recurring job now; returns the new job id, or null when nothing was queued.</summary>
    string? TriggerRecurring(string recurringJobId);

    bool RecurringExists(string recurringJobId);

    bool Delete(string jobId);

    bool Requeue(string jobId);
}
