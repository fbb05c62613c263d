namespace Zenvavel.Framework.Core.Jobs;

public sealed record FailedJobInfo
{
    /// <summary>
    /// JobId is required; every other field is optional or defaulted.
    /// </summary>
    public required string JobId { get; init; }

    public string DisplayName { get; init; } = string.Empty;

    public DateTimeOffset? FailedAtUtc { get; init; }

    public string? Reason { get; init; }

    public string? ExceptionMessage { get; init; }
}
