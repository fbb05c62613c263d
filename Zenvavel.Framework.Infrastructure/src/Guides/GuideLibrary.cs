using System.Runtime.CompilerServices;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Guides;

namespace Zenvavel.Framework.Infrastructure.Guides;

/// <summary>
/// The hosting app's side of the guide client: fetch an article, read it, read the version table,
/// cache both, and work out whether a topic should show its help button at all.
///
/// <para>
/// Absence and outage are the same answer. <see cref="IsAvailableAsync"/> returns false when the
/// service is unreachable because a guide that cannot be confirmed must not be advertised — the
/// consuming app's pages make blind calls to it and render without it. When the service answers but
/// the article does not, <see cref="GetAsync"/> returns a failure; the two cases stay distinct there
/// because <see cref="IsAvailableAsync"/> is what the button binds to and it has already said yes,
/// which means the index fetch succeeded and only this one topic failed.
/// </para>
/// </summary>
public sealed class GuideLibrary : IGuideLibrary
{
    /// <summary>
    /// The version table is cheap to hold on to and the whole point of caching it is to not be
    /// asked on every page, so it lives longer than an article. Ten minutes still means a revision
    /// shows up without someone bouncing the app, which is the number that matters.
    /// </summary>
    private static readonly TimeSpan IndexLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Longer than <see cref="IndexLifetime"/>. An article brings its images with it, so caching
    /// it short would mean every open refetches every image. The revision in the cache key is what
    /// keeps a six-hour number honest: a changed topic is a different key.
    /// </summary>
    private static readonly TimeSpan ArticleLifetime = TimeSpan.FromHours(6);

    /// <summary>
    /// One tag for everything this library stores. Every key embeds an audience, a culture and,
    /// for articles, a topic and a revision.
    /// </summary>
    public const string CacheTag = "zenvavel-guides";

    /// <summary>
    /// What an unreachable service yields: nothing. <see cref="IsAvailableAsync"/> then suppresses
    /// every button, and every <see cref="GetAsync"/> falls back to a direct fetch.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, GuideIndexEntry> EmptyIndex =
        new Dictionary<string, GuideIndexEntry>(StringComparer.Ordinal);

    /// <summary>
    /// What gets cached for the version table. A <em>successful</em> fetch and a <em>failed</em> one
    /// have to be told apart: an empty index means "the service answered and nothing is published",
    /// while caching an empty index on failure would turn a transient outage into a blank documents
    /// section that lasts the whole cache lifetime. Only the first kind is worth keeping.
    /// </summary>
    private sealed record CachedIndex(List<GuideIndexEntry> Entries, bool Succeeded);

    /// <summary>
    /// Holds either the article or the error from the factory, so a failure can be handed back once
    /// and then evicted.
    /// </summary>
    private sealed record CachedArticle(GuideArticle? Article, string? ErrorCode, string? ErrorMessage);

    private readonly IGuideServiceClient client;
    private readonly IGuideTopicCatalog topics;
    private readonly GuideOutageTracker outages;
    private readonly HybridCache cache;
    private readonly ILogger<GuideLibrary> logger;

    public GuideLibrary(
        IGuideServiceClient client,
        IGuideTopicCatalog topics,
        GuideOutageTracker outages,
        HybridCache cache,
        ILogger<GuideLibrary> logger)
    {
        this.client = client;
        this.topics = topics;
        this.outages = outages;
        this.cache = cache;
        this.logger = logger;
    }

    /// <summary>
    /// Checks run cheapest first: canonical form, then the declared catalog, and only then the
    /// cached index. An undeclared or malformed key therefore never reaches the cache or the
    /// service.
    /// </summary>
    public async Task<bool> IsAvailableAsync(
        GuideAudience audience, string key, CancellationToken cancellationToken = default)
    {
        var topicKey = GuideTopicKey.Canonicalize(key);
        if (topicKey is null)
        {
            return false;
        }

        // A topic the app never declared gets no button, even if the service publishes it.
        if (topics.Find(audience, topicKey) is null)
        {
            return false;
        }

        // During a cool-down or failed fetch this is the empty index, so every topic answers
        // false.
        var index = await GetIndexAsync(audience, cancellationToken).ConfigureAwait(false);
        return index.ContainsKey(topicKey);
    }

    /// <summary>
    /// Returns the article when the index lists the topic and the fetch succeeds. Otherwise it
    /// returns a failure, or makes an uncached direct fetch when the topic is missing from the
    /// index.
    /// </summary>
    public async Task<Result<GuideArticle>> GetAsync(
        GuideAudience audience, string key, CancellationToken cancellationToken = default)
    {
        var topicKey = GuideTopicKey.Canonicalize(key);
        if (topicKey is null)
        {
            // Not a button the app forgot to gate — this is the one trust boundary on the client.
            // Nothing should ever put a slug into a query string that did not go through
            // canonicalization.
            return Result.Failure<GuideArticle>(new Error(
                "guide.invalid_key", "کلید آموزش معتبر نیست."));
        }

        // The library never invents a topic. A key the app did not declare cannot name a published
        // guide either, so there is nothing reachable to fetch — and refusing here also means the
        // per-page read paths cannot grow into an unbounded walk over whatever keys showed up.
        if (topics.Find(audience, topicKey) is null)
        {
            return Result.Failure<GuideArticle>(new Error(
                "guide.undeclared", "این صفحه آموزشی برای نمایش اعلام نکرده است."));
        }

        // The same culture goes into the index key, so an article is looked up against the
        // revision table for its own culture.
        var culture = GuideCultures.For(audience);
        var index = await GetIndexAsync(audience, cancellationToken).ConfigureAwait(false);
        if (!index.TryGetValue(topicKey, out var entry))
        {
            // The index was unavailable or answered without this topic. One more fetch rather than
            // a cache here — there is no stable key to cache a revision-keyed result under.
            return await client.GetArticleAsync(audience, topicKey, culture, cancellationToken).ConfigureAwait(false);
        }

        // The revision makes a republished topic a new key. For example, revision 3 moving to 4
        // misses the cache, and the revision-3 entry just ages out after ArticleLifetime.
        var cacheKey = $"guide|{GuideAudiences.Name(audience)}|{culture}|{topicKey}|{entry.Revision}";
        var cached = await cache.GetOrCreateAsync(
            cacheKey,
            async token =>
            {
                // The fetch uses the factory's token, not the caller's, since the factory run can
                // be shared by concurrent callers.
                var result = await client
                    .GetArticleAsync(audience, topicKey, culture, token)
                    .ConfigureAwait(false);
                return result.IsSuccess
                    ? new CachedArticle(result.Value, null, null)
                    : new CachedArticle(null, result.Error.Code, result.Error.Message);
            },
            new HybridCacheEntryOptions
            {
                Expiration = ArticleLifetime,
                LocalCacheExpiration = ArticleLifetime,
            },
            [CacheTag],
            cancellationToken).ConfigureAwait(false);

        // A null article means the factory recorded a failure. Callers that shared that factory
        // run all receive the same failure.
        if (cached.Article is not null)
        {
            return Result.Success(cached.Article);
        }

        // Failures are never cached. Keeping one would turn a brief outage into one that persists
        // for the full cache lifetime, long after the service is back.
        await cache.RemoveAsync(cacheKey, CancellationToken.None).ConfigureAwait(false);
        // A generic service error stands in when the entry carries no code or message.
        return Result.Failure<GuideArticle>(new Error(
            cached.ErrorCode ?? "guide.service",
            cached.ErrorMessage ?? "دریافت آموزش ممکن نشد."));
    }

    /// <summary>
    /// A proxy, not a cache. The bytes are not held here; the request, including
    /// <paramref name="range"/> and <paramref name="ifNoneMatch"/>, is passed straight to the client.
    /// </summary>
    public Task<Result<GuideAssetStream>> OpenAssetAsync(
        GuideAudience audience,
        Guid assetId,
        string? range = null,
        string? ifNoneMatch = null,
        CancellationToken cancellationToken = default)
        => client.OpenAssetAsync(audience, assetId, range, ifNoneMatch, cancellationToken);

    /// <summary>
    /// Yields the shared empty index when the client is unregistered, the key is cooling down, or
    /// the fetch failed. It yields a fresh ordinal dictionary otherwise.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, GuideIndexEntry>> GetIndexAsync(
        GuideAudience audience, CancellationToken cancellationToken)
    {
        var culture = GuideCultures.For(audience);
        // One key serves both the cache and the outage tracker. A cool-down is therefore scoped to
        // one audience and culture, and it never hides another audience's buttons.
        var key = "guide-index|" + GuideAudiences.Name(audience) + "|" + culture;

        // During a cool-down the service is not asked at all and the button stays hidden — which
        // is the whole behaviour this decision exists to produce while the service is down.
        if (!client.IsRegistered || outages.IsCoolingDown(key))
        {
            return EmptyIndex;
        }

        var cached = await cache.GetOrCreateAsync(
            key,
            async token =>
            {
                var result = await client.GetIndexAsync(audience, culture, token).ConfigureAwait(false);
                if (result.IsSuccess)
                {
                    // ToList copies the entries, so the cached value holds a concrete list.
                    return new CachedIndex(result.Value.ToList(), Succeeded: true);
                }

                logger.LogDebug("Guide index unavailable for {Audience}: {Error}",
                    GuideAudiences.Name(audience), result.Error.Message);
                return new CachedIndex([], Succeeded: false);
            },
            new HybridCacheEntryOptions
            {
                Expiration = IndexLifetime,
                LocalCacheExpiration = IndexLifetime,
            },
            [CacheTag],
            cancellationToken).ConfigureAwait(false);

        // Both evictions use CancellationToken.None, so a caller that cancels cannot leave the
        // failed entry behind.
        if (!cached.Succeeded)
        {
            outages.RecordFailure(key);
            // Evict what the factory cached anyway. HybridCache stores its return value even when
            // it is a sentinel, and an entry holding "the service said nothing" must not outlive
            // the cool-down it triggered — otherwise the docs section stays blank for a full
            // IndexLifetime after the service is back.
            await cache.RemoveAsync(key, CancellationToken.None).ConfigureAwait(false);
            return EmptyIndex;
        }

        outages.RecordSuccess(key);
        // ToDictionary throws if the service lists the same key twice. The ordinal comparer
        // matches EmptyIndex and the canonicalized lookup keys.
        return cached.Entries.ToDictionary(entry => entry.Key, StringComparer.Ordinal);
    }
}
