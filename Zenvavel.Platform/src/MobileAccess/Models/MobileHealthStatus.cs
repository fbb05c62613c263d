/*
 * Immutable positional records that nest into one health snapshot: a state string, a read-only
 * list of named, timed checks, and one record of job counters.
 */
namespace Zenvavel.Platform.Features.MobileAccess.Models;

public sealed record MobileHealthStatus(
    string State,
    IReadOnlyList<MobileHealthCheckStatus> Checks,
    MobileJobStatus Jobs);

public sealed record MobileHealthCheckStatus(string Name, string State, long DurationMilliseconds);

public sealed record MobileJobStatus(
    bool IsAvailable,
    long Enqueued,
    long Scheduled,
    long Processing,
    long Succeeded,
    long Failed,
    long Recurring,
    long Servers);
