using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Core.Jobs;

/// <summary>A repository package as the marketplace shows it: with the installed version and whether an update waits.</summary>
public sealed record ExtensionMarketplaceItem(
    ExtensionPackageInfo Package,
    string? InstalledVersion,
    bool IsInstalled,
    bool HasUpdate,
    bool IsRuntimeManaged);

/// <summary>One page of the extension marketplace.</summary>
public sealed record ExtensionMarketplacePage(
    int Page,
    int PageSize,
    int TotalCount,
    int TotalPages,
    IReadOnlyList<ExtensionMarketplaceItem> Items,
    IReadOnlyList<string> Categories);
