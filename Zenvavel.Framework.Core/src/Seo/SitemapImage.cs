namespace Zenvavel.Framework.Core.Seo;

/// <summary>An image on a sitemap URL.</summary>
public sealed record SitemapImage(string Url, string? Caption);
