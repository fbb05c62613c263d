namespace Zenvavel.Platform.Features.Sms.Models;

/// <summary>One day's totals, for the dashboard's per-day tiles and sparkline.</summary>
public sealed record SmsDailyCount(DateOnly Day, int Sent, int Failed);

/// <summary>The dashboard's model — just the aggregated stats, no filters.</summary>
public sealed record SmsDashboardStats
{
    public int SentToday { get; init; }

    public int DeliveredToday { get; init; }

    public int FailedToday { get; init; }

    public int QueuedNow { get; init; }

    public int ScheduledNow { get; init; }

    public int SentLastWeek { get; init; }

    public int FailedLastWeek { get; init; }

    public decimal CostToday { get; init; }

    public decimal CostLastWeek { get; init; }

    /// <summary>
    /// Every stored message, outside the daily and weekly windows.
    /// </summary>
    public int TotalStored { get; init; }

    /// <summary>
    /// Null when no messages are stored.
    /// </summary>
    public DateTimeOffset? OldestUtc { get; init; }

    /// <summary>Per-day totals — what the sparkline draws.</summary>
    public SmsDailyCount[] Daily { get; init; } = [];

    /// <summary>
    /// Whole percent, not a 0–1 fraction, so 0.875 is stored as 87 or 88 depending on the caller's
    /// rounding.
    /// </summary>
    public int DeliveryRatePercent { get; init; }
}
