namespace Zenvavel.Framework.Core.Content;

/// <summary>A post as its public page renders it.</summary>
public sealed record PostPublicViewModel
{
    public Guid PostId { get; init; }

    public required string PostType { get; init; }

    public required string PostTypeDisplayName { get; init; }

    public required string PostTypeArchiveUrl { get; init; }

    public required string Title { get; init; }

    public required string PublicUrl { get; init; }

    public required string Culture { get; init; }

    /// <summary>Empty while a password is required.</summary>
    public required string BodyHtml { get; init; }

    /// <summary>Null while a password is required.</summary>
    public string? ExcerptHtml { get; init; }

    public required string AuthorDisplayName { get; init; }

    public string? AuthorUrl { get; init; }

    public DateTimeOffset? PublishedOnUtc { get; init; }

    public DateTimeOffset? ModifiedOnUtc { get; init; }

    public string? FeaturedMediaUrl { get; init; }

    public string? FeaturedMediaAlt { get; init; }

    public string? Format { get; init; }

    public bool IsSticky { get; init; }

    public bool IsPrivate { get; init; }

    public bool IsPasswordProtected { get; init; }

    /// <summary>Whether this reader must still enter the password.</summary>
    public bool RequiresPassword { get; init; }

    public bool AllowComments { get; init; }

    public bool Preview { get; init; }

    /// <summary>Whether the rendered page may be output-cached.</summary>
    public bool CanCache { get; init; }

    public IReadOnlyList<PostPublicTerm> Categories { get; init; } = [];

    public IReadOnlyList<PostPublicTerm> Tags { get; init; } = [];

    public PostPublicNavigationItem? Previous { get; init; }

    public PostPublicNavigationItem? Next { get; init; }
}
