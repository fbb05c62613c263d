using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Framework.Core.Content;

/// <summary>One page of a post archive (all posts, a type, a term, an author or a search).</summary>
public sealed record PostArchiveViewModel
{
    public PostArchiveKind Kind { get; init; }

    public required string Title { get; init; }

    public string? Description { get; init; }

    /// <summary>The post type listed, for a type archive.</summary>
    public string? PostType { get; init; }

    public string? SearchTerm { get; init; }

    /// <summary>Where the archive's search form posts.</summary>
    public required string SearchAction { get; init; }

    public required string CanonicalPath { get; init; }

    public SeoMetadata? Metadata { get; init; }

    public string? BreadcrumbTitle { get; init; }

    /// <summary>The request's SEO context (the web layer's ISeoContext), which the archive view fills in.</summary>
    public object? SeoContext { get; init; }

    public SiteSeoSettingsSnapshot? SiteSeoSettings { get; init; }

    public IReadOnlyList<PostArchiveItemViewModel> Items { get; init; } = [];

    public int Page { get; init; }

    public int TotalPages { get; init; }

    /// <summary>Posts matching the archive across all pages.</summary>
    public int TotalCount { get; init; }

    public bool HasNextPage { get; init; }

    public bool HasPreviousPage { get; init; }

    public string? NextPageUrl { get; init; }

    public string? PreviousPageUrl { get; init; }

    public string? SortOrder { get; init; }

    /// <summary>Whether any filter (type, term, author or search) narrows the listing.</summary>
    public bool HasFilters { get; init; }

    public IReadOnlyList<SeoAlternateLink> Alternates { get; init; } = [];
}
