using Zenvavel.Framework.Core.Content;

namespace Zenvavel.Framework.Core.Widgets;

/// <summary>A published post as post widgets list it; protected posts carry no excerpt or image.</summary>
public sealed record WidgetPostSummary(
    Guid Id,
    string PostType,
    string PostTypeDisplayName,
    string Title,
    string Url,
    string? ExcerptHtml,
    string? ImageUrl,
    string? ImageAlt,
    DateTimeOffset? PublishedOnUtc,
    string AuthorName,
    string? AuthorUrl,
    int CommentCount,
    bool IsSticky,
    bool IsPasswordProtected,
    IReadOnlyList<WidgetPostTerm> Categories,
    IReadOnlyList<WidgetPostTerm> Tags);
