namespace Zenvavel.Framework.Core.Seo;

/// <summary>
/// One URL of a sitemap: a site-relative or absolute path, when it last changed, how often it
/// changes, its priority (0-1) and its language versions, images and videos.
/// </summary>
public sealed record SitemapNode(
    string Path,
    DateTimeOffset? LastModifiedUtc,
    SitemapChangeFrequency? ChangeFrequency,
    double? Priority,
    IReadOnlyList<SitemapAlternate>? Alternates = null,
    IReadOnlyList<SitemapImage>? Images = null,
    IReadOnlyList<SitemapVideo>? Videos = null);
