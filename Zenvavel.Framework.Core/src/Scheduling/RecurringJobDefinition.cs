namespace Zenvavel.Framework.Core.Scheduling;

/// <summary>A recurring job a module declares: its id, job type and cron schedule.</summary>
public sealed record RecurringJobDefinition(string Id, Type JobType, string Cron)
{
    public string? DisplayName { get; init; }

    public string? Queue { get; init; }

    public TimeZoneInfo? TimeZone { get; init; }

    /// <summary>Whether an occurrence missed while no server ran is run once later; null keeps the default.</summary>
    public bool? RunMissedOccurrence { get; init; }

    /// <summary>A disabled job stays registered under a schedule that never fires.</summary>
    public bool Enabled { get; init; } = true;
}
