/*
 * Answers every monitoring query with empty statistics or empty lists and reports itself as
 * unavailable, without touching any storage.
 */
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Infrastructure.Jobs.Hangfire;

internal sealed class NullJobMonitor : IJobMonitor
{
    public bool IsAvailable => false;

    public JobStatistics GetStatistics() => JobStatistics.Empty;

    public IReadOnlyList<RecurringJobInfo> GetRecurringJobs() => [];

    public IReadOnlyList<JobServerInfo> GetServers() => [];

    public IReadOnlyList<FailedJobInfo> GetFailedJobs(int count = 10) => [];
}
