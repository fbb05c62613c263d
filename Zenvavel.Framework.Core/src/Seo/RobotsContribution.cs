namespace Zenvavel.Framework.Core.Seo;

/// <summary>
/// What <see cref="IRobotsContributor"/>s add to robots.txt: groups, sitemap URLs and output-cache
/// tags. Contributors share one instance, in registration order.
/// </summary>
public sealed class RobotsContribution(SiteSeoSettingsSnapshot settings, string baseUrl, string pathBase)
{
    public SiteSeoSettingsSnapshot Settings { get; } = settings;

    /// <summary>The absolute site root, without a trailing slash.</summary>
    public string BaseUrl { get; } = baseUrl;

    public string PathBase { get; } = pathBase;

    public IList<RobotsGroup> Groups { get; } = [];

    public IList<string> Sitemaps { get; } = [];

    public ICollection<string> CacheTags { get; } = new HashSet<string>(StringComparer.Ordinal);
}
