namespace Zenvavel.Framework.Core.Seo;

/// <summary>
/// A video on a sitemap URL. An entry is written only with a thumbnail, title, description and a
/// content or player URL.
/// </summary>
public sealed record SitemapVideo(
    string? ThumbnailUrl,
    string? Title,
    string? Description,
    string? ContentUrl,
    string? PlayerUrl,
    int? DurationSeconds = null,
    DateTimeOffset? PublishedOnUtc = null,
    bool? FamilyFriendly = null,
    bool RequiresSubscription = false);
