namespace Zenvavel.Framework.Core.Jobs;

/// <summary>Options for a recurring registration; null members use the job service's defaults.</summary>
public sealed class RecurringJobSettings
{
    public string? Queue { get; init; }

    public TimeZoneInfo? TimeZone { get; init; }

    /// <summary>Whether an occurrence missed while no server ran is run once later.</summary>
    public bool? RunMissedOccurrence { get; init; }
}
