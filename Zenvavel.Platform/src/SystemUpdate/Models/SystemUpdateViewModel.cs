/*
 * Holds what the system update page shows: installed version, registration and license state,
 * capability grants, runtime details and the latest UpdateProgress snapshot. Required properties
 * must be set when the object is created.
 */
using Zenvavel.Platform.Features.SystemUpdate.Services;

namespace Zenvavel.Platform.Features.SystemUpdate.Models;

public sealed class SystemUpdateViewModel
{
    public required string CurrentVersion { get; init; }
    public required bool IsConfigured { get; init; }
    public required bool IsRegistered { get; init; }
    public string? SiteId { get; init; }
    public DateTime? LicenseExpiresAtUtc { get; init; }
    public string? LicenseStatus { get; init; }
    public bool IsDevelopmentLicense { get; init; }
    public required IReadOnlyList<LicenseCapabilityView> Capabilities { get; init; }
    public required string Channel { get; init; }
    public required string DotnetVersion { get; init; }
    public required string OsDescription { get; init; }
    public required UpdateProgress Progress { get; init; }
}

/// <summary>
/// One capability row, pairing a key and label with whether the license grants it.
/// </summary>
public sealed record LicenseCapabilityView(string Key, string Label, bool IsGranted);
