/*
 * Holds the maintenance switch as an immutable value; Inactive is the off value, with no owner,
 * reason or start.
 */
namespace Zenvavel.Framework.Web.Runtime;

/// <summary>The maintenance switch at one moment.</summary>
public sealed record MaintenanceSnapshot(
    bool IsActive,
    string? Owner,
    string? Reason,
    DateTime? StartedAtUtc,
    int RetryAfterSeconds)
{
    public static MaintenanceSnapshot Inactive { get; } = new(false, null, null, null, 0);
}
