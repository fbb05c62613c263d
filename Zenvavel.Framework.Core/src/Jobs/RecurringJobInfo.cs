namespace Zenvavel.Framework.Core.Jobs;

public sealed record RecurringJobInfo
{
    /// <summary>
    /// Only Id is required. Cron, queue, times, state and error may all be null.
    /// </summary>
    public required string Id { get; init; }

    public string? Cron { get; init; }

    public string? Queue { get; init; }

    public string DisplayName { get; init; } = string.Empty;

    public DateTimeOffset? NextExecutionUtc { get; init; }

    public DateTimeOffset? LastExecutionUtc { get; init; }

    public string? LastJobState { get; init; }

    public string? TimeZoneId { get; init; }

    public string? Error { get; init; }
}
