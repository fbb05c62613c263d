/*
 * Builds sitemap entries for published, public posts, with one entry per indexable translation,
 * and pages them for a sitemap builder. CountAsync and GetNodesAsync apply the same filter: the
 * post type is public and the translation is neither noindex nor excluded from the sitemap. Both
 * return nothing when the SEO settings turn posts off. GetNodesAsync runs a paged query for its
 * rows, then a second query for per-culture alternate links, then one batched media lookup that
 * fills missing OG images from featured media.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>
/// Sitemap contribution for the Posts extension. Routes
/// come from each public <see cref="PostTypeDescriptor"/> — never hardcoded —
/// so FAQs/Podcasts/etc. all get sitemap entries. Carries localized alternate
/// URLs and OG images.
/// </summary>
internal sealed class PostSitemapProvider : ISitemapProvider
{
    private readonly PlatformDbContext _db;
    private readonly ICultureContext _cultures;
    private readonly IPostTypeRegistry _postTypes;
    /// <summary>
    /// Stays null when no media provider is registered; OG images then come only from translation
    /// SEO fields.
    /// </summary>
    private readonly IWidgetMediaProvider? _media;
    /// <summary>
    /// Stays null when no SEO settings provider is registered, and posts are then always included.
    /// </summary>
    private readonly ISiteSeoSettingsProvider? _settings;

    public PostSitemapProvider(
        PlatformDbContext dbContext,
        ICultureContext cultureContext,
        IPostTypeRegistry postTypes,
        IEnumerable<IWidgetMediaProvider> mediaProviders,
        IEnumerable<ISiteSeoSettingsProvider> settingsProviders)
    {
        _db = dbContext;
        _cultures = cultureContext;
        _postTypes = postTypes;
        // Only the first registered provider of each kind is used.
        _media = mediaProviders.FirstOrDefault();     // Media provides this, when active.
        _settings = settingsProviders.FirstOrDefault(); // SEO settings, when active.
    }

    public string Key => "posts";

    /// <summary>
    /// Counts translation rows, not posts: a post with three indexable translations counts as
    /// three, matching one node per translation.
    /// </summary>
    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        if (!await IsEnabledAsync(cancellationToken).ConfigureAwait(false))
        {
            return 0;
        }

        // Built in memory so the query can translate Contains into a list membership test.
        var types = PublicTypeNames();
        return await _db.Set<Post>().AsNoTracking()
            .Where(post => post.Status == PostStatus.Published && post.Visibility == PostVisibility.Public && types.Contains(post.PostType))
            .SelectMany(post => post.Translations, (post, translation) => new { post, translation })
            .Where(x => !x.translation.Seo.NoIndex && !x.translation.Seo.ExcludeFromSitemap)
            .Select(x => x.translation.Id)
            .CountAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SitemapNode>> GetNodesAsync(int skip, int take, CancellationToken cancellationToken = default)
    {
        if (!await IsEnabledAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        // Looked up case-insensitively when route prefixes are resolved below; ToDictionary throws
        // if two public types share a name that differs only in case.
        var descriptors = _postTypes.All
            .Where(type => type.IsPublic)
            .ToDictionary(type => type.SystemName, StringComparer.OrdinalIgnoreCase);
        var typeNames = descriptors.Keys.ToList();

        // Seed the page from the Post, then join its translations.
        var rows = await _db.Set<Post>().AsNoTracking()
            .Where(post => post.Status == PostStatus.Published
                           && post.Visibility == PostVisibility.Public
                           && typeNames.Contains(post.PostType))
            .SelectMany(post => post.Translations, (post, translation) => new { post, translation })
            .Where(x => !x.translation.Seo.NoIndex && !x.translation.Seo.ExcludeFromSitemap)
            .OrderByDescending(x => x.post.PublishedOnUtc).ThenBy(x => x.post.Id).ThenBy(x => x.translation.Culture)
            .Select(x => new
            {
                x.post.Id,
                x.post.PostType,
                x.post.FeaturedMediaId,
                x.post.PublishedOnUtc,
                x.post.ModifiedOnUtc,
                x.translation.Culture,
                x.translation.Slug,
                OgImageUrl = x.translation.Seo.OgImageUrl,
                OgImageAlt = x.translation.Seo.OgImageAlt,
                SitemapChangeFrequency = x.translation.Seo.SitemapChangeFrequency,
                SitemapPriority = x.translation.Seo.SitemapPriority,
            })
            .Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 50000))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // An empty page skips the alternate and media queries.
        if (rows.Count == 0)
        {
            return [];
        }
        // A post appears once per translation on the page, so its ids are deduplicated.
        var postIds = rows.Select(row => row.Id).Distinct().ToList();

        // Not paged, so the alternates include translations of the same post that land on other
        // pages.
        var alternateRows = await _db.Set<Post>().AsNoTracking()
            .Where(post => postIds.Contains(post.Id)
                           && post.Status == PostStatus.Published
                           && post.Visibility == PostVisibility.Public)
            .SelectMany(post => post.Translations, (post, translation) => new { post, translation })
            .Where(x => !x.translation.Seo.NoIndex && !x.translation.Seo.ExcludeFromSitemap)
            .Select(x => new { x.post.Id, x.post.PostType, x.translation.Culture, x.translation.Slug })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Each post's list also holds its own culture; translations whose type has no public
        // descriptor are dropped here.
        var alternates = alternateRows
            .GroupBy(row => row.Id)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<SitemapAlternate>)group
                .Where(item => descriptors.ContainsKey(item.PostType))
                .Select(item => new SitemapAlternate(item.Culture, _cultures.BuildContentPath(item.Culture, descriptors[item.PostType].RoutePrefix + "/" + item.Slug)))
                .ToList());

        // Media is fetched only for rows without an explicit OG URL, and OfType drops posts with
        // no featured media.
        var featured = rows.Where(row => string.IsNullOrWhiteSpace(row.OgImageUrl))
            .Select(row => row.FeaturedMediaId)
            .OfType<Guid>()
            .Distinct()
            .ToList();
        // With no provider or no ids, an empty dictionary makes the lookups below simply miss.
        IReadOnlyDictionary<Guid, WidgetMediaAsset> media = _media is not null && featured.Count > 0
            ? await _media.FindManyAsync(featured, cancellationToken).ConfigureAwait(false)
            : new Dictionary<Guid, WidgetMediaAsset>();

        var nodes = new List<SitemapNode>();
        nodes.AddRange(rows.Select(row =>
        {
            // The indexer cannot miss, because the rows were filtered to this dictionary's keys.
            var path = _cultures.BuildContentPath(row.Culture, descriptors[row.PostType].RoutePrefix + "/" + row.Slug);
            var ogImageUrl = row.OgImageUrl;
            var ogImageAlt = row.OgImageAlt;
            if (string.IsNullOrWhiteSpace(ogImageUrl)
                && row.FeaturedMediaId is { } featuredId
                && media.TryGetValue(featuredId, out var asset))
            {
                ogImageUrl = asset.Url;
                // An explicit alt text is kept even when the URL comes from media; otherwise it
                // falls back to alt text, then title, then file name.
                ogImageAlt ??= asset.AltText ?? asset.Title ?? asset.FileName;
            }
            var images = string.IsNullOrWhiteSpace(ogImageUrl)
                ? null
                : (IReadOnlyList<SitemapImage>)[new SitemapImage(ogImageUrl, ogImageAlt)];
            // Priority is stored as a percentage, so 80 becomes 0.8; unset values default to
            // weekly and 0.70. Lastmod prefers the modified time over the published time.
            return new SitemapNode(
                path,
                row.ModifiedOnUtc ?? row.PublishedOnUtc,
                row.SitemapChangeFrequency ?? SitemapChangeFrequency.Weekly,
                row.SitemapPriority is { } priority ? priority / 100.0 : 0.70,
                alternates.GetValueOrDefault(row.Id),
                images,
                Videos: null);
        }));
        return nodes;
    }

    private List<string> PublicTypeNames() =>
        _postTypes.All.Where(type => type.IsPublic).Select(type => type.SystemName).ToList();

    /// <summary>
    /// With no settings provider, posts are treated as enabled.
    /// </summary>
    private async Task<bool> IsEnabledAsync(CancellationToken cancellationToken) =>
        _settings is null || (await _settings.GetAsync(cancellationToken).ConfigureAwait(false)).IncludePostsInSitemap;
}
