using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Core.Extensions;

/// <summary>A package with its published releases.</summary>
public sealed record ExtensionPackageDetail
{
    public required ExtensionPackageInfo Package { get; init; }

    public IReadOnlyList<ExtensionReleaseInfo> Releases { get; init; } = [];

    /// <summary>How many screenshots the repository serves for the package.</summary>
    public int ScreenshotCount { get; init; }
}
