using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Core.Extensions;

/// <summary>A package as the extension repository lists it for this site.</summary>
public sealed record ExtensionPackageInfo
{
    public required string PackageId { get; init; }

    /// <summary><c>plugin</c> or <c>theme</c>, as the repository writes it.</summary>
    public required string Kind { get; init; }

    public required string DisplayName { get; init; }

    public string? Description { get; init; }

    public string? Author { get; init; }

    /// <summary>The repository's licence tier text (<c>free</c> or <c>pro</c>).</summary>
    public string? LicenseTier { get; init; }

    public ModuleLicenseTier Tier => ModuleLicenseTiers.Parse(LicenseTier);

    public bool RequiresLicense => Tier == ModuleLicenseTier.LicenseRequired;

    /// <summary>The repository allows this site to install the package.</summary>
    public bool IsInstallable { get; init; }

    /// <summary>Why the package is not installable, when it is not.</summary>
    public string? AccessReason { get; init; }

    public ExtensionReleaseInfo? LatestRelease { get; init; }

    public ExtensionDemoPackInfo? DemoPack { get; init; }
}
