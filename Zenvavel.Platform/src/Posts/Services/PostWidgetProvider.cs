/*
 * Supplies published post data to widgets: single post details, latest-post lists, title search,
 * post type options, taxonomy terms with post counts, and authors ranked by post count. Every
 * database query keeps only published posts that have a publish date, are not private, and belong
 * to a public post type from the registry. The user directory, media provider and taxonomy service
 * are optional, and each method that needs one returns empty results or skips that enrichment when
 * it is absent. Lists of rows are enriched with one batched lookup per service, and paths are
 * built for the current culture.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Content.Domain;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Services;

internal sealed partial class PostWidgetProvider(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    IPostTypeRegistry postTypes,
    IEnumerable<IUserDirectory> userDirectories,
    IEnumerable<IWidgetMediaProvider> mediaProviders,
    IEnumerable<IContentTaxonomyService> taxonomyServices) : IWidgetPostProvider
{
    private const int MaxPageSize = 24;
    private const int MaxOffset = 1000;
    /// <summary>
    /// Only the first registered implementation is used, and the field stays null when none is
    /// registered, so every use below checks for null first.
    /// </summary>
    private readonly IUserDirectory? _users = userDirectories.FirstOrDefault();
    private readonly IWidgetMediaProvider? _media = mediaProviders.FirstOrDefault();
    private readonly IContentTaxonomyService? _taxonomy = taxonomyServices.FirstOrDefault();
    /// <summary>
    /// Caches details per instance, keyed by post id and culture, with no expiry, so a result is
    /// reused for as long as this provider lives.
    /// </summary>
    private readonly Dictionary<(Guid PostId, string Culture), WidgetPostDetail> _detailCache = [];

    public async Task<WidgetPostDetail?> FindAsync(Guid postId, CancellationToken cancellationToken = default)
    {
        // An empty id short-circuits to null without touching the cache or the database.
        if (postId == Guid.Empty)
            return null;
        var culture = cultureContext.CurrentCulture;
        // The culture is part of the key because the same post gives different detail in each
        // culture.
        var cacheKey = (postId, culture);
        if (_detailCache.TryGetValue(cacheKey, out var cached))
            return cached;
        var detail = await LoadDetailAsync(postId, culture, cancellationToken).ConfigureAwait(false);
        _detailCache[cacheKey] = detail;
        return detail;
    }

    public async Task<IReadOnlyList<WidgetPostSummary>> GetLatestAsync(
        string? postType,
        int count,
        CancellationToken cancellationToken = default)
    {
        // Delegates to the general query and asks for only the first page, sized by count, then
        // drops the paging data and returns the items.
        var page = await QueryAsync(
            new WidgetPostQuery(postType, null, null, null, "published", true, true, 1, count, 0),
            cancellationToken).ConfigureAwait(false);
        return page.Items;
    }

    public async Task<IReadOnlyList<WidgetContentLookup>> SearchPostsAsync(
        string? search,
        int take,
        CancellationToken cancellationToken = default)
    {
        var normalized = search?.Trim();
        // Bounds the result size, so a take of 0 becomes 1 and a take of 500 becomes 100.
        var limit = Math.Clamp(take, 1, 100);
        var culture = cultureContext.CurrentCulture;

        // The keys are copied into a list so the query can use Contains on it as a set of allowed
        // post types.
        var publicTypes = PublicDescriptors().Keys.ToList();

        // Each post is paired with its translations and only the current culture's translation is
        // kept, so posts without one are left out. A blank search matches every title, and results
        // are newest first with the date shown as year-month-day.
        var rows = await dbContext.Set<Post>()
            .AsNoTracking()
            .Where(post => post.Status == PostStatus.Published
                && post.PublishedOnUtc != null
                && post.Visibility != PostVisibility.Private
                && publicTypes.Contains(post.PostType))
            .SelectMany(post => post.Translations, (post, translation) => new { post, translation })
            .Where(item => item.translation.Culture == culture
                && (string.IsNullOrEmpty(normalized) || item.translation.Title.Contains(normalized)))
            .OrderByDescending(item => item.post.PublishedOnUtc)
            .Select(item => new WidgetContentLookup(
                item.post.Id,
                item.translation.Title,
                item.post.PublishedOnUtc.HasValue ? item.post.PublishedOnUtc.Value.ToString("yyyy-MM-dd") : null))
            .Take(limit)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        return rows;
    }

    public Task<IReadOnlyList<WidgetPostTypeOption>> GetPostTypesAsync(CancellationToken cancellationToken = default)
    {
        // The work is synchronous, so cancellation is checked once up front and the result is
        // wrapped in a completed task.
        cancellationToken.ThrowIfCancellationRequested();
        var options = new List<WidgetPostTypeOption>();
        // Post types with no archive all link to the shared "posts" path instead of their own
        // archive slug.
        options.AddRange(postTypes.All
            .Where(item => item.IsPublic)
            .OrderBy(item => item.Order)
            .Select(item => new WidgetPostTypeOption(
                item.SystemName,
                item.PluralDisplayName,
                cultureContext.BuildContentPath(
                    cultureContext.CurrentCulture,
                    item.HasArchive ? item.ArchiveSlug : "posts"))));
        return Task.FromResult<IReadOnlyList<WidgetPostTypeOption>>(options);
    }

    public async Task<IReadOnlyList<WidgetTaxonomyTerm>> GetTermsAsync(
        string? taxonomySystemName,
        string? search,
        int take,
        CancellationToken cancellationToken = default)
    {
        // Without a taxonomy service or a non-blank taxonomy name there is nothing to look up.
        if (_taxonomy == null || string.IsNullOrWhiteSpace(taxonomySystemName))
            return [];
        var groups = await _taxonomy.GetEditorGroupsAsync(
            [taxonomySystemName.Trim()],
            "post",
            null,
            cultureContext.CurrentCulture,
            cancellationToken).ConfigureAwait(false);
        var group = groups.FirstOrDefault();
        if (group is null)
            return [];
        var publicTypes = PublicDescriptors().Keys.ToList();
        // Counts are computed for every term in one grouped query over term relations joined to
        // public published posts, not just for the terms returned. A term with no such posts has
        // no entry and gets 0 from GetValueOrDefault below.
        var counts = await dbContext.Set<ContentTermRelation>()
            .AsNoTracking()
            .Join(
                dbContext.Set<Post>().AsNoTracking(),
                relation => relation.EntityId,
                post => post.Id,
                (relation, post) => new { relation, post })
            .Where(item => item.relation.EntityType == "post"
                && item.post.Status == PostStatus.Published
                && item.post.PublishedOnUtc != null
                && item.post.Visibility != PostVisibility.Private
                && publicTypes.Contains(item.post.PostType))
            .GroupBy(item => item.relation.TermId)
            .Select(termGroup => new { TermId = termGroup.Key, Count = termGroup.Count() })
            .ToDictionaryAsync(item => item.TermId, item => item.Count, cancellationToken: cancellationToken).ConfigureAwait(false);
        var normalized = search?.Trim();
        var all = new List<WidgetTaxonomyTerm>();
        // The search is applied before the take, and it matches name or slug case-insensitively.
        // Results are ordered by display order, then by name, and capped between 1 and 200.
        all.AddRange(group.Terms
            .Where(term => string.IsNullOrEmpty(normalized)
                || term.Name.Contains(normalized, StringComparison.OrdinalIgnoreCase)
                || term.Slug.Contains(normalized, StringComparison.OrdinalIgnoreCase))
            .OrderBy(term => term.DisplayOrder)
            .ThenBy(term => term.Name)
            .Take(Math.Clamp(take, 1, 200))
            .Select(term => new WidgetTaxonomyTerm(
                term.Id,
                term.Name,
                term.Slug,
                cultureContext.BuildContentPath(
                    cultureContext.CurrentCulture,
                    taxonomySystemName + "/" + term.Slug),
                counts.GetValueOrDefault(term.Id),
                term.ParentId)));
        return all;
    }

    public async Task<IReadOnlyList<WidgetPostAuthor>> GetAuthorsAsync(
        string? search,
        int take,
        CancellationToken cancellationToken = default)
    {
        // Authors are known only through the user directory, so without one the list is empty.
        if (_users == null)
            return [];
        var publicTypes = PublicDescriptors().Keys.ToList();
        // Only the 500 authors with the most public published posts are considered. The search
        // below runs after this cut, so an author outside it cannot be found.
        var counts = await dbContext.Set<Post>()
            .AsNoTracking()
            .Where(post => post.Status == PostStatus.Published
                && post.PublishedOnUtc != null
                && post.Visibility != PostVisibility.Private
                && publicTypes.Contains(post.PostType))
            .GroupBy(post => post.AuthorId)
            .Select(group => new { AuthorId = group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count)
            .Take(500)
            .ToDictionaryAsync(item => item.AuthorId, item => item.Count, cancellationToken).ConfigureAwait(false);
        var users = await _users.FindManyAsync(counts.Keys.ToList(), cancellationToken).ConfigureAwait(false);
        var normalized = search?.Trim();
        var all = new List<WidgetPostAuthor>();
        // Authors the directory does not return are dropped. The rest are ordered by post count,
        // then display name, and capped between 1 and 100. An author link is built only when the
        // user name is not blank, escaped so that "a b" becomes "author/a%20b".
        all.AddRange(counts
            .Select(pair => new
            {
                Count = pair.Value,
                User = users.TryGetValue(pair.Key, out var user) ? user : null,
            })
            .Where(item => item.User is { } user && (string.IsNullOrEmpty(normalized)
                || user.DisplayName.Contains(normalized, StringComparison.OrdinalIgnoreCase)
                || user.UserName.Contains(normalized, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(item => item.Count)
            .ThenBy(item => item.User!.DisplayName)
            .Take(Math.Clamp(take, 1, 100))
            .Select(item => new WidgetPostAuthor(
                item.User!.Id,
                item.User.DisplayName,
                item.User.UserName,
                string.IsNullOrWhiteSpace(item.User.UserName)
                    ? null
                    : cultureContext.BuildContentPath(
                        cultureContext.CurrentCulture,
                        "author/" + Uri.EscapeDataString(item.User.UserName)),
                item.Count)));
        return all;
    }

    /// <summary>
    /// Turns projected rows into summaries with one batched call each for authors, media and terms,
    /// instead of one call per row. Rows are treated as non-null, and every row's post type must be
    /// a key in descriptors or the indexer throws.
    /// </summary>
    private async Task<List<WidgetPostSummary>> EnrichAsync(
        IReadOnlyList<WidgetProjection?> rows,
        IReadOnlyDictionary<string, PostTypeDescriptor> descriptors,
        CancellationToken cancellationToken)
    {
        if (rows.Count == 0)
            return [];

        List<Guid> mediaIds;
        var authors = _users == null
            ? new Dictionary<Guid, UserDirectoryEntry>()
            : await _users.FindManyAsync(
                rows.Select(item => item!.AuthorId).Distinct().ToList(),
                cancellationToken).ConfigureAwait(false);
        // Password-protected posts are left out of the media request. Distinct runs before OfType,
        // so null media ids collapse into one entry and are then removed.
        mediaIds = rows
            .Where(item => item!.Visibility != PostVisibility.PasswordProtected)
            .Select(item => item!.FeaturedMediaId)
            .Distinct()
            .OfType<Guid>()
            .ToList();
        var media = _media == null
            ? new Dictionary<Guid, WidgetMediaAsset>()
            : await _media.FindManyAsync(mediaIds, cancellationToken).ConfigureAwait(false);
        var terms = _taxonomy == null
            ? new Dictionary<Guid, IReadOnlyList<ContentTermInfo>>()
            : await _taxonomy.GetEntityTermsAsync(
                "post",
                rows.Select(item => item!.Id).Distinct().ToList(),
                cultureContext.CurrentCulture,
                cancellationToken).ConfigureAwait(false);
        return rows.Select(row =>
        {
            var descriptor = descriptors[row!.PostType];
            authors.TryGetValue(row.AuthorId, out var author);
            var isPasswordProtected = row.Visibility == PostVisibility.PasswordProtected;
            // Password-protected posts get no image and no excerpt, so their summary shows only
            // public fields.
            var image = !isPasswordProtected
                && row.FeaturedMediaId is { } mediaId
                && media.TryGetValue(mediaId, out var item)
                ? item
                : null;
            // A post with no term entry gets an empty list, giving empty category and tag lists.
            var postTerms = terms.GetValueOrDefault(row.Id) ?? [];
            return new WidgetPostSummary(
                row.Id,
                row.PostType,
                descriptor.SingularDisplayName,
                row.Title,
                cultureContext.BuildContentPath(
                    cultureContext.CurrentCulture,
                    descriptor.RoutePrefix + "/" + row.Slug),
                isPasswordProtected ? null : row.ExcerptHtml,
                image?.Url,
                image?.AltText ?? image?.Title ?? image?.FileName,
                row.PublishedOnUtc,
                author?.DisplayName ?? author?.UserName ?? "نویسنده",
                string.IsNullOrWhiteSpace(author?.UserName)
                    ? null
                    : cultureContext.BuildContentPath(
                        cultureContext.CurrentCulture,
                        "author/" + Uri.EscapeDataString(author.UserName)),
                row.ApprovedCommentCount,
                row.IsSticky,
                isPasswordProtected,
                ToTerms(postTerms, "category", "category"),
                ToTerms(postTerms, "tag", "tag"));
        }).ToList();
    }

    /// <summary>
    /// Expands a selected category into itself and all its descendants, or returns null when no
    /// category is selected.
    /// </summary>
    private async Task<HashSet<Guid>?> ResolveCategoryTermsAsync(Guid? categoryId, CancellationToken cancellationToken)
    {
        if (categoryId is not { } selectedCategory)
            return null;
        var result = new HashSet<Guid>();
        // Without a taxonomy service the hierarchy is unknown, so only the selected id is
        // returned.
        if (_taxonomy is null)
        {
            if (categoryId is { } value)
                result.Add(value);
            return result;
        }
        var groups = await _taxonomy.GetEditorGroupsAsync(
            ["category"],
            "post",
            null,
            cultureContext.CurrentCulture,
            cancellationToken).ConfigureAwait(false);
        var terms = groups.FirstOrDefault()?.Terms ?? [];
        result.Add(selectedCategory);
        // Maps each parent id to its child ids, leaving out root terms, for the walk below.
        var lookup = terms.Where(term => term.ParentId is not null)
            .ToLookup(term => term.ParentId!.Value, term => term.Id);
        var queue = new Queue<Guid>();
        queue.Enqueue(selectedCategory);
        // Breadth-first walk of the tree. If A is the parent of B and B of C, selecting A gives
        // {A, B, C}. Add returns false for an id already in the set, so it is not queued again.
        while (queue.TryDequeue(out var current))
            foreach (var childId in lookup[current])
                if (result.Add(childId)) queue.Enqueue(childId);
        return result;
    }

    /// <summary>
    /// The dictionary is rebuilt on each call from the current registry. Its keys ignore case, so
    /// two public types whose names differ only in case make ToDictionary throw.
    /// </summary>
    private Dictionary<string, PostTypeDescriptor> PublicDescriptors()
        => postTypes.All.Where(item => item.IsPublic).ToDictionary(item => item.SystemName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Picks one taxonomy's terms by case-insensitive name match and links each to routePrefix plus
    /// its slug, for example "tag/news".
    /// </summary>
    private IReadOnlyList<WidgetPostTerm> ToTerms(IReadOnlyList<ContentTermInfo> terms, string taxonomy, string routePrefix)
    {
        var result = new List<WidgetPostTerm>();
        result.AddRange(terms
            .Where(term => string.Equals(term.TaxonomySystemName, taxonomy, StringComparison.OrdinalIgnoreCase))
            .Select(term => new WidgetPostTerm(
                term.Id,
                term.Name,
                term.Slug,
                cultureContext.BuildContentPath(
                    cultureContext.CurrentCulture,
                    routePrefix + "/" + term.Slug))));
        return result;
    }

    /// <summary>
    /// The flattened row shape that EnrichAsync turns into a WidgetPostSummary, holding the post's
    /// fields together with its translated title, slug and excerpt.
    /// </summary>
    private sealed record WidgetProjection(
        Guid Id,
        string PostType,
        PostVisibility Visibility,
        Guid AuthorId,
        Guid? FeaturedMediaId,
        bool IsSticky,
        DateTimeOffset? PublishedOnUtc,
        DateTimeOffset? ModifiedOnUtc,
        int ApprovedCommentCount,
        string Title,
        string Slug,
        string? ExcerptHtml,
        string? BodyHtml,
        string? Format);
}
