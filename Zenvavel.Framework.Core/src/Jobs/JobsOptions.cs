namespace Zenvavel.Framework.Core.Jobs;

/// <summary>Settings of the durable job scheduler, section <c>Zenvavel:Jobs</c>.</summary>
public sealed class JobsOptions
{
    /// <summary>Durable jobs; they also need the <c>zenvavel</c> connection string.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Whether this process runs jobs as well as queuing them.</summary>
    public bool ProcessJobs { get; set; } = true;

    /// <summary>Database schema of the job store's tables.</summary>
    public string SchemaName { get; set; } = "Hangfire";

    public int JobExpirationDays { get; set; } = 7;

    public int InvisibilityTimeoutMinutes { get; set; } = 30;

    public int QueuePollIntervalSeconds { get; set; } = 15;

    /// <summary>Queues this server listens to; empty means all of <see cref="JobQueues.All"/>.</summary>
    public string[] Queues { get; set; } = [];

    /// <summary>Zero or less keeps the job server's default.</summary>
    public int WorkerCount { get; set; }

    public int ShutdownTimeoutSeconds { get; set; } = 30;

    /// <summary>Runs allowed per job, the first included.</summary>
    public int RetryAttempts { get; set; } = 3;

    /// <summary>Delays before each retry; empty keeps the scheduler's defaults.</summary>
    public int[] RetryDelaysInSeconds { get; set; } = [];

    /// <summary>Old stored job names mapped to current ones after a rename.</summary>
    public Dictionary<string, string> TypeAliases { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Whether the job store's own dashboard is served.</summary>
    public bool Dashboard { get; set; }

    public string DashboardPath { get; set; } = "/admin/jobs/dashboard";
}
