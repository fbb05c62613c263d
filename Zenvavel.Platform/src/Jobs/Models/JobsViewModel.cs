/*
 * Carries the jobs page data from JobsController.Index to its view as init-only properties. The
 * defaults give an unpopulated model empty lists, JobStatistics.Empty and a fallback dashboard
 * path, which Index replaces with JobsOptions.DashboardPath.
 */
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Platform.Features.Jobs.Models;

public sealed class JobsViewModel
{
    public bool IsDurable { get; init; }

    public bool ProcessesJobs { get; init; }

    public bool CanManage { get; init; }

    public bool DashboardEnabled { get; init; }

    public string DashboardPath { get; init; } = "/admin/jobs/dashboard";

    public int RetryAttempts { get; init; }

    public JobStatistics Statistics { get; init; } = JobStatistics.Empty;

    public IReadOnlyList<RecurringJobInfo> RecurringJobs { get; init; } = [];

    public IReadOnlyList<JobServerInfo> Servers { get; init; } = [];

    public IReadOnlyList<FailedJobInfo> FailedJobs { get; init; } = [];

    public IReadOnlyList<string> Queues { get; init; } = [];
}
