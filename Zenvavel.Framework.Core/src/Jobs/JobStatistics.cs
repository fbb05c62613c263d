namespace Zenvavel.Framework.Core.Jobs;

/// <summary>Counts of jobs by state.</summary>
public sealed record JobStatistics
{
    /// <summary>
    /// One shared instance with every count at zero. Records compare by value, so it equals a new
    /// instance.
    /// </summary>
    public static JobStatistics Empty { get; } = new();

    public long Enqueued { get; init; }

    public long Scheduled { get; init; }

    public long Processing { get; init; }

    public long Succeeded { get; init; }

    public long Failed { get; init; }

    public long Deleted { get; init; }

    public long Retries { get; init; }

    public long Recurring { get; init; }

    public long Servers { get; init; }

    public long Queues { get; init; }
}
