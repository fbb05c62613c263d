namespace Zenvavel.Framework.Core.Seo;

/// <summary>The sitemap protocol's <c>changefreq</c> values (written lower-cased).</summary>
public enum SitemapChangeFrequency
{
    Always,
    Hourly,
    Daily,
    Weekly,
    Monthly,
    Yearly,
    Never,
}
