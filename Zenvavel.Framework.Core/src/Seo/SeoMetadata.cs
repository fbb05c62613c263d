namespace Zenvavel.Framework.Core.Seo;

/// <summary>
/// The SEO fields a page, post or term stores: titles and descriptions, social cards, robots
/// directives and sitemap hints. Null text means "use the fallback".
/// </summary>
public sealed class SeoMetadata
{
    public string? FocusKeyphrase { get; set; }

    public string? MetaTitle { get; set; }

    public string? MetaDescription { get; set; }

    public string? CanonicalUrl { get; set; }

    public string? BreadcrumbTitle { get; set; }

    /// <summary>The schema.org type of the page, from <see cref="ISeoSchemaTypeCatalog"/>.</summary>
    public string? SchemaType { get; set; }

    public string? OgTitle { get; set; }

    public string? OgDescription { get; set; }

    public string? OgImageUrl { get; set; }

    public string? OgImageAlt { get; set; }

    public string? TwitterCardType { get; set; }

    public string? TwitterTitle { get; set; }

    public string? TwitterDescription { get; set; }

    public string? TwitterImageUrl { get; set; }

    public bool NoIndex { get; set; }

    public bool NoFollow { get; set; }

    public bool NoArchive { get; set; }

    public bool NoImageIndex { get; set; }

    public bool NoSnippet { get; set; }

    public int? MaxSnippet { get; set; }

    public int? MaxVideoPreview { get; set; }

    public string? MaxImagePreview { get; set; }

    public bool ExcludeFromSitemap { get; set; }

    /// <summary>Sitemap priority in percent (0-100).</summary>
    public int? SitemapPriority { get; set; }

    public SitemapChangeFrequency? SitemapChangeFrequency { get; set; }
}
