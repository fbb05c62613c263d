namespace Zenvavel.Framework.Core.Content;

/// <summary>A post in an archive listing; protected posts carry no excerpt or image.</summary>
public sealed record PostArchiveItemViewModel
{
    public Guid PostId { get; init; }

    public required string PostType { get; init; }

    public required string PostTypeDisplayName { get; init; }

    public required string Title { get; init; }

    public required string Url { get; init; }

    public string? ExcerptHtml { get; init; }

    public required string AuthorDisplayName { get; init; }

    public string? AuthorUrl { get; init; }

    public DateTimeOffset? PublishedOnUtc { get; init; }

    public string? FeaturedMediaUrl { get; init; }

    public string? FeaturedMediaAlt { get; init; }

    public bool IsSticky { get; init; }

    /// <summary>Visible only to readers allowed private posts, so never cached.</summary>
    public bool IsPrivate { get; init; }

    public bool IsPasswordProtected { get; init; }

    public IReadOnlyList<PostPublicTerm> Categories { get; init; } = [];

    public IReadOnlyList<PostPublicTerm> Tags { get; init; } = [];
}
