namespace Zenvavel.Framework.Core.Seo;

/// <summary>What <see cref="ISitemapIndexContributor"/>s add to <c>/sitemap.xml</c>: document URLs and output-cache tags.</summary>
public sealed class SitemapIndexContribution(SiteSeoSettingsSnapshot settings, string baseUrl, string pathBase)
{
    public SiteSeoSettingsSnapshot Settings { get; } = settings;

    /// <summary>The absolute site root, without a trailing slash.</summary>
    public string BaseUrl { get; } = baseUrl;

    public string PathBase { get; } = pathBase;

    /// <summary>Absolute URLs of further sitemap documents.</summary>
    public IList<string> Sitemaps { get; } = [];

    public ICollection<string> CacheTags { get; } = new HashSet<string>(StringComparer.Ordinal);
}
