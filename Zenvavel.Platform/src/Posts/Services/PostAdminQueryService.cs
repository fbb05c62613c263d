using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Content.Domain;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Models;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>Read side of the posts admin: the filtered index and the author totals.</summary>
public sealed class PostAdminQueryService(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    IPostTypeRegistry postTypes,
    IPermissionChecker permissionChecker,
    PostAuthorService authorService,
    IEnumerable<IUserDirectory> directories,
    IEnumerable<IContentTaxonomyService> taxonomyServices)
{
    private readonly IUserDirectory? _directory = directories.FirstOrDefault();
    private readonly IContentTaxonomyService? _taxonomy = taxonomyServices.FirstOrDefault();

    public async Task<PostIndexModel> GetIndexAsync(PagedQuery query, string? postType, string? status, Guid? authorId,
        Guid? categoryId, Guid? tagId, CancellationToken cancellationToken = default)
    {
        query = query.Normalize(200);
        var admin = postTypes.All.Where(item => item.ShowInAdmin).OrderBy(item => item.Order).ToList();
        var descriptors = admin.ToDictionary(item => item.SystemName, StringComparer.OrdinalIgnoreCase);
        // An unknown or hidden type is ignored rather than listing nothing.
        var selectedType = postType is not null && descriptors.TryGetValue(postType, out var selected) ? selected.SystemName : null;
        var isTrash = string.Equals(status, PostListStatusFilters.Trash, StringComparison.OrdinalIgnoreCase);
        var isPrivate = string.Equals(status, PostListStatusFilters.Private, StringComparison.OrdinalIgnoreCase);
        var filteredStatus = isTrash ? null : PostListStatusFilters.Parse(status);
        var culture = cultureContext.CurrentCulture;
        var typeNames = descriptors.Keys.ToList();

        // Only the soft-delete filter is lifted so the trash view can read deleted posts; the
        // IsDeleted comparison then picks either live or trashed rows, never both.
        var posts = dbContext.Set<Post>().IgnoreQueryFilters(["SoftDelete"]).AsNoTracking()
            .Where(post => post.IsDeleted == isTrash && typeNames.Contains(post.PostType));
        if (selectedType is not null)
            posts = posts.Where(post => post.PostType == selectedType);
        if (filteredStatus.HasValue)
        {
            posts = posts.Where(post => post.Status == filteredStatus.Value);
            // Published excludes private posts, which have their own filter, as the counts do.
            if (filteredStatus.Value == PostStatus.Published)
                posts = posts.Where(post => post.Visibility != PostVisibility.Private);
        }
        if (isPrivate)
            posts = posts.Where(post => post.Status == PostStatus.Published && post.Visibility == PostVisibility.Private);
        if (authorId.HasValue)
            posts = posts.Where(post => post.AuthorId == authorId.Value);
        foreach (var termId in new[] { categoryId, tagId }.OfType<Guid>())
            posts = posts.Where(post => dbContext.Set<ContentTermRelation>().Any(relation =>
                relation.EntityType == Post.RouteEntityType && relation.EntityId == post.Id && relation.TermId == termId));

        // Posts without a translation in the current culture are not listed.
        var rows = posts.SelectMany(post => post.Translations.Where(translation => translation.Culture == culture),
            (post, translation) => new { post, translation });
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            rows = rows.Where(row => row.translation.Title.Contains(term) || row.translation.Slug.Contains(term));
        }

        var total = await rows.CountAsync(cancellationToken).ConfigureAwait(false);
        rows = query.Sort?.ToLowerInvariant() switch
        {
            "title" when query.SortDescending => rows.OrderByDescending(row => row.translation.Title),
            "title" => rows.OrderBy(row => row.translation.Title),
            "status" when query.SortDescending => rows.OrderByDescending(row => row.post.Status),
            "status" => rows.OrderBy(row => row.post.Status),
            "date" when !query.SortDescending => rows.OrderBy(row => row.post.ModifiedOnUtc ?? row.post.CreatedOnUtc),
            _ => rows.OrderByDescending(row => row.post.ModifiedOnUtc ?? row.post.CreatedOnUtc)
        };
        var pageRows = await rows.Skip((query.Page - 1) * query.PageSize).Take(query.PageSize)
            .Select(row => new
            {
                row.post.Id,
                TranslationId = row.translation.Id,
                row.post.RowVersion,
                row.post.PostType,
                row.translation.Title,
                row.translation.Slug,
                row.post.Status,
                row.post.Visibility,
                row.post.AuthorId,
                row.post.Format,
                row.post.IsSticky,
                row.post.AllowComments,
                row.post.ScheduledForUtc,
                ActivityOnUtc = row.post.ModifiedOnUtc ?? row.post.CreatedOnUtc,
                row.post.IsDeleted,
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var authors = _directory is null
            ? new Dictionary<Guid, UserDirectoryEntry>()
            : await _directory.FindManyAsync(pageRows.Select(row => row.AuthorId).Distinct().ToList(), cancellationToken).ConfigureAwait(false);
        var terms = _taxonomy is null
            ? new Dictionary<Guid, IReadOnlyList<ContentTermInfo>>()
            : await _taxonomy.GetEntityTermsAsync(Post.RouteEntityType, pageRows.Select(row => row.Id).ToList(), culture, cancellationToken).ConfigureAwait(false);
        var items = pageRows.Select(row =>
        {
            var descriptor = descriptors[row.PostType];
            var author = authors.GetValueOrDefault(row.AuthorId);
            return new PostListItem(row.Id, row.TranslationId, Convert.ToBase64String(row.RowVersion), row.PostType,
                descriptor.SingularDisplayName, descriptor.RoutePrefix, row.Title, row.Slug, row.Status, row.Visibility, row.AuthorId,
                author?.DisplayName ?? author?.UserName ?? "نویسندهٔ ناشناس", row.Format, row.IsSticky, row.AllowComments,
                row.ScheduledForUtc, row.ActivityOnUtc, row.IsDeleted, terms.GetValueOrDefault(row.Id) ?? [],
                descriptor.Taxonomies.ToHashSet(StringComparer.OrdinalIgnoreCase));
        }).ToList();

        var groups = _taxonomy is null
            ? []
            : await _taxonomy.GetEditorGroupsAsync(["category", "tag"], Post.RouteEntityType, null, culture, cancellationToken).ConfigureAwait(false);
        var authorOptions = await authorService.GetOptionsAsync(authorId ?? Guid.Empty, true, cancellationToken).ConfigureAwait(false);
        // Authors of the listed posts are added so every shown author can be picked in the filter.
        var authorList = authorOptions.Authors.ToList();
        foreach (var author in authors.Values)
            if (authorList.All(item => item.Id != author.Id))
                authorList.Add(author);
        authorList.Sort((left, right) => string.Compare(left.DisplayName, right.DisplayName, StringComparison.CurrentCulture));

        return new PostIndexModel
        {
            Posts = new PagedResult<PostListItem>(items, query.Page, query.PageSize, total),
            Counts = await GetCountsAsync(selectedType, typeNames, cancellationToken).ConfigureAwait(false),
            PostTypes = admin.Select(item => new PostTypeOption(item.SystemName, item.PluralDisplayName, item.Description ?? string.Empty)).ToArray(),
            Authors = authorList,
            Categories = groups.FirstOrDefault(group => group.SystemName == "category")?.Terms ?? [],
            Tags = groups.FirstOrDefault(group => group.SystemName == "tag")?.Terms ?? [],
            Search = query.Search,
            PostType = selectedType,
            Status = isTrash || isPrivate || filteredStatus.HasValue ? status : null,
            AuthorId = authorId,
            CategoryId = categoryId,
            TagId = tagId,
            Sort = query.Sort,
            SortDescending = query.SortDescending,
            CanAssignAuthor = authorOptions.CanAssign,
            CanPublish = await permissionChecker.IsGrantedAsync("content.posts.publish", cancellationToken).ConfigureAwait(false),
        };
    }

    /// <summary>
    /// Every author holding the manage permission and every author of a live post, with their
    /// totals by state, optionally narrowed by name.
    /// </summary>
    public async Task<PostAuthorsModel> GetAuthorsAsync(string? search, CancellationToken cancellationToken = default)
    {
        var totals = await dbContext.Set<Post>().AsNoTracking()
            .GroupBy(post => new { post.AuthorId, post.Status })
            .Select(group => new { group.Key.AuthorId, group.Key.Status, Count = group.Count() })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (_directory is null)
            return new PostAuthorsModel { Search = search };

        var entries = (await _directory.FindManyAsync(totals.Select(item => item.AuthorId).Distinct().ToList(), cancellationToken).ConfigureAwait(false))
            .Values.ToList();
        foreach (var user in await _directory.GetUsersGrantedPermissionAsync("content.posts.manage", 500, cancellationToken).ConfigureAwait(false))
            if (entries.All(item => item.Id != user.Id))
                entries.Add(user);
        var term = search?.Trim();
        var authors = entries
            .Where(entry => string.IsNullOrEmpty(term)
                || entry.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || entry.UserName.Contains(term, StringComparison.OrdinalIgnoreCase))
            .Select(entry =>
            {
                int Count(PostStatus status) => totals.Where(item => item.AuthorId == entry.Id && item.Status == status).Sum(item => item.Count);
                return new PostAuthorListItem(entry, totals.Where(item => item.AuthorId == entry.Id).Sum(item => item.Count),
                    Count(PostStatus.Published), Count(PostStatus.Draft), Count(PostStatus.PendingReview), Count(PostStatus.Scheduled));
            })
            .OrderByDescending(item => item.All)
            .ThenBy(item => item.Author.DisplayName, StringComparer.CurrentCulture)
            .ToList();
        return new PostAuthorsModel { Authors = authors, Search = term };
    }

    /// <summary>
    /// Totals for the selected type (or every admin type) regardless of search and other filters;
    /// private published posts count once, under private.
    /// </summary>
    private async Task<PostListCounts> GetCountsAsync(string? postType, List<string> typeNames, CancellationToken cancellationToken)
    {
        var all = dbContext.Set<Post>().IgnoreQueryFilters(["SoftDelete"]).AsNoTracking()
            .Where(post => typeNames.Contains(post.PostType));
        if (postType is not null)
            all = all.Where(post => post.PostType == postType);
        var byStatus = (await all.Where(post => !post.IsDeleted).GroupBy(post => post.Status)
                .Select(group => new { Status = group.Key, Count = group.Count() }).ToListAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(item => item.Status, item => item.Count);
        var privatePosts = await all.CountAsync(post => !post.IsDeleted && post.Status == PostStatus.Published && post.Visibility == PostVisibility.Private, cancellationToken).ConfigureAwait(false);
        var trash = await all.CountAsync(post => post.IsDeleted, cancellationToken).ConfigureAwait(false);
        return new PostListCounts(
            byStatus.Values.Sum(),
            Math.Max(0, byStatus.GetValueOrDefault(PostStatus.Published) - privatePosts),
            byStatus.GetValueOrDefault(PostStatus.Draft),
            byStatus.GetValueOrDefault(PostStatus.PendingReview),
            byStatus.GetValueOrDefault(PostStatus.Scheduled),
            privatePosts,
            trash);
    }
}
