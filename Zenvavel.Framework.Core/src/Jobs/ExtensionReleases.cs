using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Core.Jobs;

/// <summary>A release of a package in the extension repository.</summary>
public sealed record ExtensionReleaseInfo
{
    public required string Version { get; init; }

    public string? DownloadUrl { get; init; }

    public long FileSizeBytes { get; init; }

    /// <summary>Hex SHA-256 of the package file.</summary>
    public string? Sha256 { get; init; }

    /// <summary>The publisher's signature over the package hash.</summary>
    public string? Signature { get; init; }

    /// <summary>Versions of the platform the release runs on; blank means any.</summary>
    public string? PlatformVersionRange { get; init; }

    /// <summary>JSON list of the packages the release needs; blank means none.</summary>
    public string? DependenciesJson { get; init; }
}

/// <summary>Whether one dependency of a package is installed in a version it accepts.</summary>
public sealed record ExtensionDependencyDecision(string Kind, string PackageId, string? VersionRange, string? InstalledVersion, bool IsSatisfied, string Message);

/// <summary>What installing a package version would do, and whether it may go ahead.</summary>
public sealed record ExtensionInstallPlan(
    ExtensionKind Kind,
    string PackageId,
    string DisplayName,
    string TargetVersion,
    string? InstalledVersion,
    bool IsUpdate,
    bool CanProceed,
    string Summary,
    IReadOnlyList<ExtensionDependencyDecision> Dependencies);

/// <summary>An installed plugin or theme and its version.</summary>
public sealed record InstalledExtensionReport(string Kind, string Id, string Version);
