/*
 * Serves the public mobile app download list through HybridCache and forwards package opening
 * straight to the update service client, which is never cached. ListAsync passes the client and
 * logger to the cache factory as a state tuple, so the lambda captures nothing. The entry is
 * tagged with the public CacheTag, so other code can evict it by tag.
 */
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Platform.Features.MobileAccess.Services;

// فهرست عمومی اپ‌های موبایل قابل دانلود را از سرویس به‌روزرسانی می‌خواند و
// پانزده دقیقه در HybridCache نگه می‌دارد؛ هر خطا به فهرست خالی می‌انجامد.
public sealed class MobileAppDownloadService
{
    public const string CacheTag = "zenvavel-mobile-apps";
    private const string CacheKey = "mobile:public-downloads";

    /// <summary>
    /// Expiration covers the distributed tier and LocalCacheExpiration covers the in-memory copy.
    /// Both are set to 15 minutes, so neither tier outlives the other.
    /// </summary>
    private static readonly HybridCacheEntryOptions Lifetime = new()
    {
        Expiration = TimeSpan.FromMinutes(15),
        LocalCacheExpiration = TimeSpan.FromMinutes(15),
    };

    private readonly IUpdateServiceClient _client;
    private readonly HybridCache _cache;
    private readonly ILogger<MobileAppDownloadService> _logger;

    public MobileAppDownloadService(
        IUpdateServiceClient client,
        HybridCache cache,
        ILogger<MobileAppDownloadService> logger)
    {
        _client = client;
        _cache = cache;
        _logger = logger;
    }

    public async ValueTask<IReadOnlyList<MobileAppDownload>> ListAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // When the client returns a failed result, the factory returns an empty array, which
            // is cached like any other value. An unavailable update service therefore yields an
            // empty list for up to 15 minutes, without a new request on each call.
            return await _cache.GetOrCreateAsync(CacheKey, (_client, _logger), async (state, ct) =>
            {
                Result<IReadOnlyList<MobileAppDownload>> result =
                    await state._client.GetMobileAppDownloadsAsync(ct).ConfigureAwait(false);
                if (result.IsFailure)
                {
                    state._logger.LogDebug("Public mobile app list unavailable: {Error}", result.Error.Message);
                    return Array.Empty<MobileAppDownload>();
                }

                // The spread copies the items into a new collection before it is cached.
                return [.. result.Value];
            }, Lifetime, [CacheTag], cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation escapes the exception filter and is rethrown. Any other exception is
            // logged, and an empty list is returned directly without being cached, so the next
            // call tries again.
            _logger.LogWarning(ex, "Reading the public mobile app list failed.");
            return Array.Empty<MobileAppDownload>();
        }
    }

    public Task<Result<MobileAppPackage>> OpenAsync(string appKey, CancellationToken cancellationToken = default)
        => _client.OpenMobileAppDownloadAsync(appKey, cancellationToken);
}
