using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Content.Domain;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Services;

internal sealed partial class PostWidgetProvider
{
    public async Task<WidgetPostPage> QueryAsync(WidgetPostQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The page size is held to 1..24 and the offset to 0..1000; pages are one-based.
        var pageSize = Math.Clamp(query.PageSize, 1, MaxPageSize);
        var page = Math.Max(1, query.Page);
        var offset = Math.Clamp(query.Offset, 0, MaxOffset);
        var descriptors = PublicDescriptors();
        var postType = string.IsNullOrWhiteSpace(query.PostType) ? null : query.PostType.Trim();
        // A type that is unknown or not public lists nothing rather than every type.
        if (postType is not null && !descriptors.ContainsKey(postType))
            return new WidgetPostPage([], page, pageSize, 0);

        var culture = cultureContext.CurrentCulture;
        var posts = VisiblePosts(descriptors.Keys.ToList());
        if (postType is not null)
            posts = posts.Where(post => post.PostType == postType);
        if (query.AuthorId is { } authorId)
            posts = posts.Where(post => post.AuthorId == authorId);
        // A category also matches posts filed under any of its descendants.
        if (await ResolveCategoryTermsAsync(query.CategoryId, cancellationToken).ConfigureAwait(false) is { } categoryIds)
        {
            var ids = categoryIds.ToList();
            posts = posts.Where(post => dbContext.Set<ContentTermRelation>().Any(relation =>
                relation.EntityType == Post.RouteEntityType && relation.EntityId == post.Id && ids.Contains(relation.TermId)));
        }
        if (query.TagId is { } tagId)
            posts = posts.Where(post => dbContext.Set<ContentTermRelation>().Any(relation =>
                relation.EntityType == Post.RouteEntityType && relation.EntityId == post.Id && relation.TermId == tagId));

        var rows = Project(posts, culture);
        var total = await rows.CountAsync(cancellationToken).ConfigureAwait(false);
        var stickyFirst = query.StickyFirst;
        var sorted = rows.OrderByDescending(row => stickyFirst && row.IsSticky);
        // Unknown sort keys fall back to the publish date; the id keeps equal keys in a stable order.
        sorted = (query.OrderBy?.ToLowerInvariant(), query.Descending) switch
        {
            ("modified", true) => sorted.ThenByDescending(row => row.ModifiedOnUtc ?? row.PublishedOnUtc),
            ("modified", false) => sorted.ThenBy(row => row.ModifiedOnUtc ?? row.PublishedOnUtc),
            ("title", true) => sorted.ThenByDescending(row => row.Title),
            ("title", false) => sorted.ThenBy(row => row.Title),
            ("comments", true) => sorted.ThenByDescending(row => row.ApprovedCommentCount),
            ("comments", false) => sorted.ThenBy(row => row.ApprovedCommentCount),
            (_, true) => sorted.ThenByDescending(row => row.PublishedOnUtc),
            _ => sorted.ThenBy(row => row.PublishedOnUtc)
        };
        var pageRows = await sorted.ThenByDescending(row => row.Id)
            .Skip(offset + (page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var items = await EnrichAsync(pageRows.Select(ToProjection).ToList(), descriptors, cancellationToken).ConfigureAwait(false);
        // Posts skipped by the offset are not counted as part of the listing.
        return new WidgetPostPage(items, page, pageSize, Math.Max(0, total - offset));
    }

    /// <summary>
    /// One visible post in <paramref name="culture"/> with its body and the neighbouring posts of
    /// the same type by publish date (previous is older, next is newer). Protected posts carry no
    /// body.
    /// </summary>
    private async Task<WidgetPostDetail?> LoadDetailAsync(Guid postId, string culture, CancellationToken cancellationToken)
    {
        var descriptors = PublicDescriptors();
        var rows = Project(VisiblePosts(descriptors.Keys.ToList()), culture);
        var row = await rows.FirstOrDefaultAsync(item => item.Id == postId, cancellationToken).ConfigureAwait(false);
        if (row is null)
            return null;
        var sameType = rows.Where(item => item.PostType == row.PostType && item.Id != row.Id);
        var previous = await sameType.Where(item => item.PublishedOnUtc < row.PublishedOnUtc)
            .OrderByDescending(item => item.PublishedOnUtc).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        var next = await sameType.Where(item => item.PublishedOnUtc > row.PublishedOnUtc)
            .OrderBy(item => item.PublishedOnUtc).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        var summaries = await EnrichAsync(
            new[] { row, previous, next }.Where(item => item is not null).Select(item => ToProjection(item!)).ToList(),
            descriptors, cancellationToken).ConfigureAwait(false);
        return new WidgetPostDetail(
            summaries[0],
            row.Visibility == PostVisibility.PasswordProtected ? null : row.BodyHtml,
            row.Format,
            row.ModifiedOnUtc,
            previous is null ? null : summaries[1],
            next is null ? null : summaries[^1]);
    }

    /// <summary>Published, already due, not private, and of a public type.</summary>
    private IQueryable<Post> VisiblePosts(List<string> publicTypes)
    {
        var now = DateTimeOffset.UtcNow;
        return dbContext.Set<Post>()
            .AsNoTracking()
            .Where(post => post.Status == PostStatus.Published
                && post.PublishedOnUtc != null
                && post.PublishedOnUtc <= now
                && post.Visibility != PostVisibility.Private
                && publicTypes.Contains(post.PostType));
    }

    private IQueryable<QueryRow> Project(IQueryable<Post> posts, string culture)
        => posts.SelectMany(post => post.Translations.Where(translation => translation.Culture == culture),
                (post, translation) => new QueryRow
                {
                    Id = post.Id,
                    PostType = post.PostType,
                    Visibility = post.Visibility,
                    AuthorId = post.AuthorId,
                    FeaturedMediaId = post.FeaturedMediaId,
                    IsSticky = post.IsSticky,
                    PublishedOnUtc = post.PublishedOnUtc,
                    ModifiedOnUtc = post.ModifiedOnUtc,
                    ApprovedCommentCount = dbContext.Set<PostComment>().Count(comment => comment.ContentId == post.Id
                        && comment.ContentType == Post.RouteEntityType
                        && comment.Culture == culture
                        && comment.Status == PostCommentStatus.Approved),
                    Title = translation.Title,
                    Slug = translation.Slug,
                    ExcerptHtml = translation.Excerpt,
                    BodyHtml = translation.Body,
                    Format = post.Format,
                });

    private static WidgetProjection? ToProjection(QueryRow row)
        => new(row.Id, row.PostType, row.Visibility, row.AuthorId, row.FeaturedMediaId, row.IsSticky, row.PublishedOnUtc,
            row.ModifiedOnUtc, row.ApprovedCommentCount, row.Title, row.Slug, row.ExcerptHtml, row.BodyHtml, row.Format);

    private sealed class QueryRow
    {
        public Guid Id { get; init; }
        public required string PostType { get; init; }
        public PostVisibility Visibility { get; init; }
        public Guid AuthorId { get; init; }
        public Guid? FeaturedMediaId { get; init; }
        public bool IsSticky { get; init; }
        public DateTimeOffset? PublishedOnUtc { get; init; }
        public DateTimeOffset? ModifiedOnUtc { get; init; }
        public int ApprovedCommentCount { get; init; }
        public required string Title { get; init; }
        public required string Slug { get; init; }
        public string? ExcerptHtml { get; init; }
        public string? BodyHtml { get; init; }
        public string? Format { get; init; }
    }
}
