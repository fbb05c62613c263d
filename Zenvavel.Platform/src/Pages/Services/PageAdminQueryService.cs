/*
 * Builds the data for the admin list of pages in the current culture, plus the counts, author
 * choices, front-page settings and permission flags that go with it. GetIndexAsync builds one
 * query of page and translation rows and narrows it by trash, status, visibility, author and
 * search term. It counts the matches, then sorts and fetches one page of them. It then adds author
 * names, approved comment counts and a page-builder check to each row. The optional directory,
 * comment and policy services are resolved once in the fields; when one is absent its data falls
 * back to empty or default values.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.PageBuilder;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Platform.Features.Pages.Models;

namespace Zenvavel.Platform.Features.Pages.Services;

public sealed class PageAdminQueryService(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    IPermissionChecker permissionChecker,
    IEnumerable<IUserDirectory> directories,
    IEnumerable<IContentCommentService> commentServices,
    IEnumerable<ISiteContentPagePolicyProvider> contentPagePolicies,
    IPageBuilderContentAccessor pageBuilderContent)
{
    /// <summary>
    /// Only the first registered implementation of each optional service is used; null means the
    /// feature is absent and the code below substitutes empty results.
    /// </summary>
    private readonly IUserDirectory? _directory = directories.FirstOrDefault();
    private readonly IContentCommentService? _comments = commentServices.FirstOrDefault();
    private readonly ISiteContentPagePolicyProvider? _contentPagePolicy = contentPagePolicies.FirstOrDefault();

    public async Task<PageIndexModel> GetIndexAsync(PagedQuery query, string? status, Guid? authorId, CancellationToken cancellationToken = default)
    {
        // Page, PageSize and Search are read only after Normalize(200), so the paging arithmetic
        // below relies on its output.
        query = query.Normalize(200);
        var isTrash = string.Equals(status, PageListStatusFilters.Trash, StringComparison.OrdinalIgnoreCase);
        var isPrivate = string.Equals(status, PageListStatusFilters.Private, StringComparison.OrdinalIgnoreCase);
        // Trash is a deleted-state filter rather than a page status, so it suppresses status
        // parsing; any other unrecognised value leaves filteredStatus empty and applies no status
        // filter.
        var filteredStatus = isTrash ? null : PageListStatusFilters.Parse(status);
        var culture = cultureContext.CurrentCulture;
        // The named SoftDelete filter is switched off so that deleted pages can be listed in
        // trash; the IsDeleted == isTrash test then keeps only deleted rows in trash and only live
        // rows otherwise.
        var pages = dbContext.Set<Page>().IgnoreQueryFilters(["SoftDelete"]).AsNoTracking();
        // The inner join on translations drops any page with no translation in the current
        // culture.
        var rows = pages.SelectMany(page => page.Translations.Where(item => item.Culture == culture), (page, translation) => new { page, translation })
            .Where(row => row.page.IsDeleted == isTrash)
            .Select(row => new { row.page, row.translation });
        if (filteredStatus.HasValue)
        {
            rows = rows.Where(row => row.page.Status == filteredStatus.Value);
            // Published excludes private pages, so the Published and Private filters select
            // disjoint sets, matching how GetCountsAsync splits the counts.
            if (filteredStatus.Value == PageStatus.Published)
                rows = rows.Where(row => row.page.Visibility != PageVisibility.Private);
        }
        if (isPrivate)
            rows = rows.Where(row => row.page.Status == PageStatus.Published && row.page.Visibility == PageVisibility.Private);
        if (authorId.HasValue)
            rows = rows.Where(row => row.page.AuthorId == authorId.Value);
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            rows = rows.Where(row => row.translation.Title.Contains(term) || row.translation.Slug.Contains(term));
        }
        // The total is taken before sorting and paging, so it counts every match rather than only
        // the returned page.
        var total = await rows.CountAsync(cancellationToken).ConfigureAwait(false);
        // A null, unknown or "date" descending sort all fall to the default branch, newest
        // activity first, where activity is the modified time or, if that is null, the created
        // time.
        rows = query.Sort?.ToLowerInvariant() switch
        {
            "title" when query.SortDescending => rows.OrderByDescending(row => row.translation.Title),
            "title" => rows.OrderBy(row => row.translation.Title),
            "status" when query.SortDescending => rows.OrderByDescending(row => row.page.Status),
            "status" => rows.OrderBy(row => row.page.Status),
            "date" when !query.SortDescending => rows.OrderBy(row => row.page.ModifiedOnUtc ?? row.page.CreatedOnUtc),
            _ => rows.OrderByDescending(row => row.page.ModifiedOnUtc ?? row.page.CreatedOnUtc)
        };
        // With Page 3 and PageSize 20, Skip(40).Take(20) returns rows 41 to 60 of the sorted
        // matches.
        var pageRows = await rows.Skip((query.Page - 1) * query.PageSize).Take(query.PageSize)
            .Select(row => new PageRowProjection(row.page.Id, row.translation.Id, row.page.RowVersion, row.translation.Title, row.translation.Slug,
                row.page.Status, row.page.Visibility, row.page.AuthorId, row.page.AllowComments, row.page.UseBlankCanvas, row.page.ScheduledForUtc,
                row.page.ModifiedOnUtc ?? row.page.CreatedOnUtc, row.page.IsDeleted))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var authorIds = pageRows.Select(row => row.AuthorId).Distinct().ToList();
        var authorDictionary = _directory is null
            ? new Dictionary<Guid, UserDirectoryEntry>()
            : await _directory.FindManyAsync(authorIds, cancellationToken).ConfigureAwait(false);
        var contentCounts = _comments is null
            ? new Dictionary<Guid, int>()
            : await _comments.CountApprovedAsync("page", pageRows.Select(row => row.Id).ToList(), culture, cancellationToken).ConfigureAwait(false);
        var items = new List<PageListItem>(pageRows.Count);
        foreach (var page in pageRows)
        {
            // A missing directory entry leaves author null, so the label falls back from display
            // name to user name to a fixed text.
            var author = authorDictionary.GetValueOrDefault(page.AuthorId);
            // The page-builder lookup runs once per row, in sequence; a non-null result marks the
            // row as edited in the builder.
            var edited = await pageBuilderContent.ResolveAsync(page.Id, page.TranslationId, true, cancellationToken).ConfigureAwait(false) is not null;
            items.Add(new PageListItem(page.Id, page.TranslationId, Convert.ToBase64String(page.RowVersion), page.Title, page.Slug, page.Status,
                page.Visibility, page.AuthorId, author?.DisplayName ?? author?.UserName ?? "نویسندهٔ ناشناس", page.AllowComments,
                edited, page.UseBlankCanvas, contentCounts.GetValueOrDefault(page.Id), page.ScheduledForUtc, page.ActivityOnUtc, page.IsDeleted));
        }
        var counts = await GetCountsAsync(cancellationToken).ConfigureAwait(false);
        // The author choices start with up to 500 users granted page management; authors of the
        // listed pages who are not among them are added so every shown author stays selectable.
        var adminsAndAuthors = _directory is null ? [] : (await _directory.GetUsersGrantedPermissionAsync("content.pages.manage", 500, cancellationToken).ConfigureAwait(false)).ToList();
        foreach (var author in authorDictionary.Values)
            if (adminsAndAuthors.All(item => item.Id != author.Id))
                adminsAndAuthors.Add(author);
        adminsAndAuthors.Sort((left, right) => string.Compare(left.DisplayName, right.DisplayName, StringComparison.CurrentCulture));
        var dir = _contentPagePolicy is null ? SiteContentPages.Default : await _contentPagePolicy.GetAsync(cancellationToken).ConfigureAwait(false);
        return new PageIndexModel
        {
            Pages = new PagedResult<PageListItem>(items, query.Page, query.PageSize, total),
            FrontPageId = dir.FrontPage.Mode == FrontPageMode.Page ? dir.FrontPage.PageId : null,
            PostsPageId = dir.PostsPageId,
            Counts = counts,
            Authors = adminsAndAuthors,
            CanAssignAuthor = _directory is not null && await permissionChecker.IsGrantedAsync("content.pages.assign_author", cancellationToken).ConfigureAwait(false),
            CanPublish = await permissionChecker.IsGrantedAsync("content.pages.publish", cancellationToken).ConfigureAwait(false),
            Search = query.Search,
            Status = isTrash || isPrivate || filteredStatus.HasValue ? status : null,
            AuthorId = authorId,
            Sort = query.Sort,
            SortDescending = query.SortDescending
        };
    }

    /// <summary>
    /// The materialised shape of one page row; ActivityOnUtc already holds the modified time, or
    /// the created time when that is null.
    /// </summary>
    private sealed record PageRowProjection(
        Guid Id,
        Guid TranslationId,
        byte[] RowVersion,
        string Title,
        string Slug,
        PageStatus Status,
        PageVisibility Visibility,
        Guid AuthorId,
        bool AllowComments,
        bool UseBlankCanvas,
        DateTimeOffset? ScheduledForUtc,
        DateTimeOffset ActivityOnUtc,
        bool IsDeleted);

    /// <summary>
    /// The counts ignore the list's search, author and status filters and cover every page,
    /// whatever the culture.
    /// </summary>
    private async Task<PageListCounts> GetCountsAsync(CancellationToken cancellationToken)
    {
        var all = dbContext.Set<Page>().IgnoreQueryFilters(["SoftDelete"]).AsNoTracking();
        var statusCounts = await all.Where(page => !page.IsDeleted).GroupBy(page => page.Status)
            .Select(group => new { Status = group.Key, Count = group.Count() }).ToListAsync(cancellationToken).ConfigureAwait(false);
        var byStatus = statusCounts.ToDictionary(item => item.Status, item => item.Count);
        var deleted = await all.CountAsync(page => page.IsDeleted, cancellationToken).ConfigureAwait(false);
        // Private pages are published pages, so they are counted apart here and taken out of the
        // published figure below.
        var privatePages = await all.CountAsync(page => !page.IsDeleted && page.Status == PageStatus.Published && page.Visibility == PageVisibility.Private, cancellationToken).ConfigureAwait(false);
        // All sums the non-deleted status groups and so includes private pages; with 10 published
        // and 3 private, Published is 7 and Private is 3, and Math.Max keeps Published at zero or
        // above since the figures come from separate queries.
        var counts = new PageListCounts(
            statusCounts.Sum(item => item.Count),
            Math.Max(0, byStatus.GetValueOrDefault(PageStatus.Published) - privatePages),
            byStatus.GetValueOrDefault(PageStatus.Draft),
            byStatus.GetValueOrDefault(PageStatus.PendingReview),
            byStatus.GetValueOrDefault(PageStatus.Scheduled),
            privatePages,
            deleted);
        return counts;
    }
}
