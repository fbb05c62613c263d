/*
 * Builds sitemap entries for the general posts archive and for each public post type that has an
 * archive, repeated per language, with alternates for every language. Counting and paging both
 * check the SEO setting first, and with no settings provider registered, entries are included.
 */
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Seo;
namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>Publishes public post archive URLs for every enabled language.</summary>
internal sealed class PostArchiveSitemapProvider(
    ICultureContext cultureContext,
    IPostTypeRegistry postTypes,
    IEnumerable<ISiteSeoSettingsProvider> settingsProviders) : ISitemapProvider
{
    /// <summary>
    /// Only the first registered settings provider is consulted.
    /// </summary>
    private readonly ISiteSeoSettingsProvider? _settings = settingsProviders.FirstOrDefault();

    public string Key => "post-archives";

    /// <summary>
    /// With 3 languages and 2 archived public types, the count is 3 × (1 + 2) = 9, matching the
    /// nodes built below.
    /// </summary>
    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
        => await IsEnabledAsync(cancellationToken).ConfigureAwait(false)
            ? cultureContext.Languages.Count * (1 + postTypes.All.Count(type => type.IsPublic && type.HasArchive))
            : 0;

    public async Task<IReadOnlyList<SitemapNode>> GetNodesAsync(int skip, int take, CancellationToken cancellationToken = default)
    {
        if (!await IsEnabledAsync(cancellationToken).ConfigureAwait(false)) return Array.Empty<SitemapNode>();
        // Nodes are grouped by archive: the posts archive (priority 0.8) in every language comes
        // first, then each type by Order (0.7).
        var nodes = (from archive in new[] { ("posts", 0.8) }.Concat(postTypes.All
                .Where(type => type.IsPublic && type.HasArchive).OrderBy(type => type.Order)
                .Select(type => (type.ArchiveSlug, 0.7)))
            from node in cultureContext.Languages.Select(language => new SitemapNode(cultureContext.BuildContentPath(language.Code, archive.Item1),
                null,
                SitemapChangeFrequency.Daily,
                archive.Item2,
                cultureContext.Languages.Select(alternate => new SitemapAlternate(alternate.Code,
                    cultureContext.BuildContentPath(alternate.Code, archive.Item1))).ToList()))
            select node).ToList();
        // Paging runs over the full list, and take is clamped to 1..50000, so a take of zero still
        // yields one node.
        return nodes.Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 50000)).ToList();
    }

    private async Task<bool> IsEnabledAsync(CancellationToken cancellationToken)
        => _settings is null || (await _settings.GetAsync(cancellationToken).ConfigureAwait(false)).IncludePostsInSitemap;
}
