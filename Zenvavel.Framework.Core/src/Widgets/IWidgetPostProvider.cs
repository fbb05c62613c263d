/*
 * Reads published posts and their post types, taxonomy terms and authors for the post widgets and
 * the builder's pickers; each method is a separate asynchronous read.
 */
namespace Zenvavel.Framework.Core.Widgets;

/// <summary>Published posts, terms and authors for the post widgets and the builder's pickers.</summary>
public interface IWidgetPostProvider
{
    Task<WidgetPostDetail?> FindAsync(Guid postId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one page of the posts the query matches, plus the total number of matches for
    /// paging.
    /// </summary>
    Task<WidgetPostPage> QueryAsync(WidgetPostQuery query, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WidgetPostSummary>> GetLatestAsync(string? postType, int count, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WidgetContentLookup>> SearchPostsAsync(string? search, int take, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WidgetPostTypeOption>> GetPostTypesAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WidgetTaxonomyTerm>> GetTermsAsync(string? taxonomySystemName, string? search, int take, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WidgetPostAuthor>> GetAuthorsAsync(string? search, int take, CancellationToken cancellationToken = default);
}
