namespace Zenvavel.Platform.Features.MobileAccess.Models;

// Whether a newer package is available through the control plane.
public sealed record MobileUpdateStatus(
    bool WasChecked,
    bool IsAvailable,
    bool IsNewer,
    string? CurrentVersion,
    string? LatestVersion,
    string? Channel,
    DateTime? PublishedAtUtc,
    long? FileSizeBytes,
    bool PackageUnavailable,
    string? ErrorCode,
    string? ErrorMessage);
