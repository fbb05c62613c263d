using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Guides;

public interface IGuideServiceClient
{
    bool IsRegistered { get; }

    /// <summary>
    /// The index and articles are fetched per audience and culture.
    /// </summary>
    Task<Result<IReadOnlyList<GuideIndexEntry>>> GetIndexAsync(GuideAudience audience, string culture, CancellationToken cancellationToken = default);

    Task<Result<GuideArticle>> GetArticleAsync(GuideAudience audience, string key, string culture, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same optional range and ifNoneMatch arguments as the guide library.
    /// </summary>
    Task<Result<GuideAssetStream>> OpenAssetAsync(GuideAudience audience, Guid assetId, string? range = null, string? ifNoneMatch = null, CancellationToken cancellationToken = default);
}
