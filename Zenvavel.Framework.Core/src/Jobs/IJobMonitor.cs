namespace Zenvavel.Framework.Core.Jobs;

/// <summary>Read-only view of the job store for dashboards.</summary>
public interface IJobMonitor
{
    /// <summary>False when there is no job store to read.</summary>
    bool IsAvailable { get; }

    JobStatistics GetStatistics();

    IReadOnlyList<RecurringJobInfo> GetRecurringJobs();

    IReadOnlyList<JobServerInfo> GetServers();

    IReadOnlyList<FailedJobInfo> GetFailedJobs(int count = 10);
}
