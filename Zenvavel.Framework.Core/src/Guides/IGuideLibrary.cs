using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Guides;

public interface IGuideLibrary
{
    Task<bool> IsAvailableAsync(GuideAudience audience, string key, CancellationToken cancellationToken = default);

    Task<Result<GuideArticle>> GetAsync(GuideAudience audience, string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// range and ifNoneMatch are both optional, named after the HTTP Range and If-None-Match
    /// headers.
    /// </summary>
    Task<Result<GuideAssetStream>> OpenAssetAsync(GuideAudience audience, Guid assetId, string? range = null, string? ifNoneMatch = null, CancellationToken cancellationToken = default);
}
