namespace Zenvavel.Platform.Features.MobileAccess.Models;

// Snapshot of the control plane link for the hub.
public sealed record MobileControlPlaneStatus(
    bool IsConfigured,
    bool IsRegistered,
    bool IsReachable,
    string State,
    long? LatencyMilliseconds,
    DateTime? ServerTimeUtc,
    long? ClockSkewSeconds,
    string? RegisteredDomain,
    string? ErrorCode,
    string? ErrorMessage,
    MobileUpdateStatus Update);
