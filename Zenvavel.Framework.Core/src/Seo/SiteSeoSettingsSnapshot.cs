namespace Zenvavel.Framework.Core.Seo;

/// <summary>
/// The site's SEO settings joined with its metadata, as read for one request. A new instance holds
/// the defaults used when no settings provider is registered.
/// </summary>
public sealed class SiteSeoSettingsSnapshot
{
    public string SiteName { get; init; } = string.Empty;

    public string? Tagline { get; init; }

    public string? LogoUrl { get; init; }

    public string DefaultCulture { get; init; } = string.Empty;

    /// <summary>Absolute base URL for canonical links, without a trailing slash; null uses the request's.</summary>
    public string? CanonicalBaseUrl { get; init; }

    public string? HomeTitle { get; init; }

    public string? HomeDescription { get; init; }

    public string TitleSeparator { get; init; } = "—";

    public string DefaultTitleTemplate { get; init; } = "%title% %sep% %sitename%";

    public string PostTitleTemplate { get; init; } = "%title% %sep% %sitename%";

    public string PageTitleTemplate { get; init; } = "%title% %sep% %sitename%";

    public string ArchiveTitleTemplate { get; init; } = "%title% %sep% %sitename%";

    public string HomeTitleTemplate { get; init; } = "%sitename% %sep% %tagline%";

    public bool AllowSearchEngines { get; init; } = true;

    public bool EnableOpenGraph { get; init; } = true;

    public bool EnableTwitterCards { get; init; } = true;

    public bool EnableStructuredData { get; init; } = true;

    public string? DefaultSocialImageUrl { get; init; }

    public string? TwitterSite { get; init; }

    /// <summary>"Organization" or "Person".</summary>
    public string OrganizationType { get; init; } = "Organization";

    public string? OrganizationName { get; init; }

    public bool EnableSitemap { get; init; } = true;

    /// <summary>URLs per sitemap document.</summary>
    public int SitemapPageSize { get; init; } = 10_000;

    public bool IncludePagesInSitemap { get; init; } = true;

    public bool IncludePostsInSitemap { get; init; } = true;

    public bool IncludeCategoriesInSitemap { get; init; } = true;

    public bool IncludeTagsInSitemap { get; init; } = true;

    public bool IncludeAuthorsInSitemap { get; init; }

    /// <summary>Sitemap source keys switched off (compared ignoring case).</summary>
    public IReadOnlySet<string> DisabledSitemapSources { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public bool NoIndexSearchResults { get; init; } = true;

    public bool NoIndexAuthorArchives { get; init; }

    public string? AdditionalRobotsRules { get; init; }
}
