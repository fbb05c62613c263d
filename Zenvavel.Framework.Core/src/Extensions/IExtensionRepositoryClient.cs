/*
 * Talks to the extension repository: catalogue pages, package details and single packages per kind
 * and release channel, screenshot and icon images, and package downloads to a file with a size
 * cap. Each call returns a Result.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Extensions;

public interface IExtensionRepositoryClient
{
    bool IsRegistered { get; }

    Task<Result<ExtensionCatalogPage>> BrowseAsync(ExtensionKind kind, ExtensionBrowseQuery query, string channel, int page, int pageSize, CancellationToken cancellationToken = default);

    Task<Result<ExtensionPackageDetail>> GetDetailAsync(ExtensionKind kind, string packageId, string channel, CancellationToken cancellationToken = default);

    Task<Result<ExtensionPackageInfo>> GetAsync(ExtensionKind kind, string packageId, string channel, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the image bytes with their content type as an ExtensionRepositoryAsset; the index
    /// selects which screenshot is fetched.
    /// </summary>
    Task<Result<ExtensionRepositoryAsset>> GetScreenshotAsync(ExtensionKind kind, string packageId, int index, CancellationToken cancellationToken = default);

    Task<Result<ExtensionRepositoryAsset>> GetIconAsync(ExtensionKind kind, string packageId, CancellationToken cancellationToken = default);

    /// <summary>Downloads a package to a file, refusing more than <paramref name="maxBytes"/>.</summary>
    Task<Result> DownloadAsync(string downloadUrl, string destinationFilePath, long maxBytes, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
}
