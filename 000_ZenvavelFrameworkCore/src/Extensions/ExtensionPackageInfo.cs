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

/// <summary>A package with its published releases.</summary>
public sealed record ExtensionPackageDetail
{
    public required ExtensionPackageInfo Package { get; init; }

    public IReadOnlyList<ExtensionReleaseInfo> Releases { get; init; } = [];

    /// <summary>How many screenshots the repository serves for the package.</summary>
    public int ScreenshotCount { get; init; }
}

/// <summary>A demo content pack published with a package.</summary>
public sealed record ExtensionDemoPackInfo
{
    public required string Version { get; init; }

    public required string DownloadUrl { get; init; }

    public long FileSizeBytes { get; init; }

    public string? Sha256 { get; init; }
}

/// <summary>One page of the repository catalogue.</summary>
public sealed record ExtensionCatalogPage
{
    public int Page { get; init; }

    public int PageSize { get; init; }

    public int TotalCount { get; init; }

    public int TotalPages { get; init; }

    public IReadOnlyList<ExtensionPackageInfo> Items { get; init; } = [];

    public IReadOnlyList<string> Categories { get; init; } = [];
}

public static class ExtensionAccessReasons
{
    public static string Describe(string? reason) => reason switch
    {
        "license_required" => "نصب این بسته به لایسنس آن نیاز دارد.",
        "not_entitled" => "لایسنس این سایت شامل نصب این بسته نیست.",
        "platform_version" => "این بسته با نسخهٔ فعلی سامانه سازگار نیست.",
        "blocked" => "این بسته در مخزن مسدود شده است.",
        _ => "این بسته برای این سایت قابل نصب نیست.",
    };
}
