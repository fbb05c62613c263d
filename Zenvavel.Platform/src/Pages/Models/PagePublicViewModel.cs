namespace Zenvavel.Platform.Features.Pages.Models;

/// <summary>View model for the public page display.</summary>
public sealed record PagePublicViewModel(
    Guid PageId,
    Guid PageTranslationId,
    string Title,
    string? BodyHtml,
    Guid? BuilderVersionId,
    bool Preview,
    bool EditMode,
    bool UseBlankCanvas,
    string? CustomCssVersion,
    string? CustomJsVersion,
    bool IsFullyCacheable,
    IReadOnlyList<string> CacheTags)
{
    /// <summary>True when the page is currently served from a Page Builder revision.</summary>
    public bool UsesBuilder => this.BuilderVersionId.HasValue;
    // Preview / SEO / cache context populated by the caller.
    public string PublicUrl { get; init; } = "/";
    /// <summary>
    /// Empty until the caller sets it; this record applies no culture of its own, so an unset value
    /// reaches the view as an empty string.
    /// </summary>
    public string Culture { get; init; } = string.Empty;
    public string? FeaturedMediaUrl { get; init; }
    public string? FeaturedMediaAlt { get; init; }
    public string? AuthorDisplayName { get; init; }
    public DateTimeOffset? PublishedOnUtc { get; init; }
    public DateTimeOffset? ModifiedOnUtc { get; init; }
    public bool IsPrivate { get; init; }
    public bool IsPasswordProtected { get; init; }
    /// <summary>
    /// Kept apart from IsPasswordProtected, so a protected page and one that still asks for its
    /// password are two separate flags.
    /// </summary>
    public bool RequiresPassword { get; init; }
    public bool AllowComments { get; init; }
}
