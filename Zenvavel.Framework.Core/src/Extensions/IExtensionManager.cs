using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Core.Extensions;

/// <summary>Browses, plans, installs and licenses plugins and themes.</summary>
public interface IExtensionManager
{
    bool IsRepositoryAvailable { get; }

    ExtensionAccess GetAccess(ExtensionKind kind);

    Task<Result<ExtensionMarketplacePage>> BrowseAsync(ExtensionKind kind, ExtensionBrowseQuery? query, int page, int pageSize, CancellationToken cancellationToken = default);

    Task<Result<ExtensionPackageDetail>> GetDetailAsync(ExtensionKind kind, string packageId, CancellationToken cancellationToken = default);

    /// <summary>Every installed plugin and theme with its version.</summary>
    IReadOnlyList<InstalledExtensionReport> GetInstalledInventory();

    Task<Result<ExtensionInstallPlan>> PlanAsync(ExtensionKind kind, string packageId, string targetVersion, CancellationToken cancellationToken = default);

    /// <summary>Starts installing a repository release; the value is the operation id.</summary>
    Task<Result<Guid>> StartRepositoryOperationAsync(ExtensionKind kind, string packageId, string targetVersion, CancellationToken cancellationToken = default);

    /// <summary>Starts installing an uploaded package; the value is the operation id.</summary>
    Task<Result<Guid>> StartUploadOperationAsync(ExtensionKind kind, Stream package, string fileName, CancellationToken cancellationToken = default);

    ExtensionOperationSnapshot? GetOperation(Guid operationId);

    Task<Result<ExtensionLicenseAnswer>> CheckLicenseAsync(ExtensionKind kind, string? packageId, string? code, CancellationToken cancellationToken = default);

    Task<Result<ExtensionLicenseAnswer>> RedeemLicenseAsync(ExtensionKind kind, string? packageId, string? code, CancellationToken cancellationToken = default);

    Task<Result<ExtensionLicenseInfo>> GetLicenseInfoAsync(ExtensionKind kind, string packageId, CancellationToken cancellationToken = default);
}
