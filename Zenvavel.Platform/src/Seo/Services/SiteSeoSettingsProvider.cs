/*
 * Loads the stored SeoSettings and the site metadata and copies them into a
 * SiteSeoSettingsSnapshot, normalising fields on the way. Optional text is trimmed, and blank text
 * becomes null. The sitemap page size is clamped, disabled source keys become a case-insensitive
 * set, and robots rules get uniform line endings. The settings and metadata are read fresh on
 * every call; nothing is cached here.
 */
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Seo.Services;

/// <summary>
/// Combines global SEO settings with site metadata into a runtime
/// snapshot for SEO consumers.
/// </summary>
internal sealed class SiteSeoSettingsProvider(
    ISettingsService settings,
    IEnumerable<ISiteMetadataProvider> siteMetadataProviders) : ISiteSeoSettingsProvider
{
    /// <summary>
    /// Only the first registered metadata provider is consulted.
    /// </summary>
    private readonly ISiteMetadataProvider? _siteMetadata =
        siteMetadataProviders.FirstOrDefault();

    /// <inheritdoc />
    public async Task<SiteSeoSettingsSnapshot> GetAsync(
        CancellationToken cancellationToken = default)
    {
        var value = await settings.GetAsync<SeoSettings>(cancellationToken)
            .ConfigureAwait(false);
        // Without a metadata provider, a fixed name and the fa-IR culture are used, with no
        // tagline or logo.
        var metadata = _siteMetadata is null
            ? new SiteMetadata("Zenvavel", null, null, "fa-IR")
            : await _siteMetadata.GetAsync(cancellationToken).ConfigureAwait(false);

        return new SiteSeoSettingsSnapshot
        {
            SiteName = metadata.Name,
            Tagline = metadata.Tagline,
            LogoUrl = metadata.LogoUrl,
            DefaultCulture = metadata.DefaultCulture,
            CanonicalBaseUrl = Clean(value.CanonicalBaseUrl)?.TrimEnd('/'),
            HomeTitle = Clean(value.HomeTitle),
            HomeDescription = Clean(value.HomeDescription),
            TitleSeparator = value.TitleSeparator.Trim(),
            DefaultTitleTemplate = value.DefaultTitleTemplate.Trim(),
            PostTitleTemplate = value.PostTitleTemplate.Trim(),
            PageTitleTemplate = value.PageTitleTemplate.Trim(),
            ArchiveTitleTemplate = value.ArchiveTitleTemplate.Trim(),
            HomeTitleTemplate = value.HomeTitleTemplate.Trim(),
            AllowSearchEngines = value.AllowSearchEngines,
            EnableOpenGraph = value.EnableOpenGraph,
            EnableTwitterCards = value.EnableTwitterCards,
            EnableStructuredData = value.EnableStructuredData,
            DefaultSocialImageUrl = Clean(value.DefaultSocialImageUrl),
            TwitterSite = Clean(value.TwitterSite),
            OrganizationType = value.OrganizationType,
            OrganizationName = Clean(value.OrganizationName),
            EnableSitemap = value.EnableSitemap,
            SitemapPageSize = Math.Clamp(value.SitemapPageSize, 100, 50_000),
            IncludePagesInSitemap = value.IncludePagesInSitemap,
            IncludePostsInSitemap = value.IncludePostsInSitemap,
            IncludeCategoriesInSitemap = value.IncludeCategoriesInSitemap,
            IncludeTagsInSitemap = value.IncludeTagsInSitemap,
            IncludeAuthorsInSitemap = value.IncludeAuthorsInSitemap,
            DisabledSitemapSources = ParseKeys(value.DisabledSitemapSources),
            NoIndexSearchResults = value.NoIndexSearchResults,
            NoIndexAuthorArchives = value.NoIndexAuthorArchives,
            AdditionalRobotsRules = NormalizeRobots(value.AdditionalRobotsRules)
        };
    }

    /// <summary>
    /// Whitespace-only input counts as unset and returns null, not an empty string.
    /// </summary>
    private static string? Clean(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// " a, B ,,c" gives {a, B, c}, and lookups ignore case, so "b" is found; blank input gives an
    /// empty set rather than null.
    /// </summary>
    private static IReadOnlySet<string> ParseKeys(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : value
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "\r\n" is replaced before lone "\r"; the reverse order would turn each CRLF into two
    /// newlines and add blank lines.
    /// </summary>
    private static string? NormalizeRobots(string? value)
    {
        return Clean(value)?.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }
}
