/*
 * Lists published, non-private posts as menu link candidates and turns chosen post ids into links.
 * GetRecentAsync and SearchAsync both run QueryAsync, which reads titles in the current culture,
 * newest first. ResolveAsync takes an explicit culture and runs three no-tracking queries in order
 * (eligible post ids, then active routes, then titles) and builds one target per route found.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Platform.Content.Domain;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>
/// Exposes published posts as menu item candidates and resolves them to
/// culture-aware site URLs.
/// </summary>
internal sealed class PostMenuItemSourceProvider : IMenuItemSourceProvider
{
    private readonly PlatformDbContext _dbContext;
    private readonly ICultureContext _cultureContext;

    public PostMenuItemSourceProvider(
        PlatformDbContext dbContext,
        ICultureContext cultureContext)
    {
        _dbContext = dbContext;
        _cultureContext = cultureContext;
    }

    public string SourceType => "post";

    public string DisplayName => "نوشته‌ها";

    public string Group => "محتوا";

    public int Order => 30;

    public Task<IReadOnlyList<MenuItemCandidate>> GetRecentAsync(int take, CancellationToken cancellationToken = default)
        => QueryAsync(term: null, take, cancellationToken);

    public Task<IReadOnlyList<MenuItemCandidate>> SearchAsync(string term, int take, CancellationToken cancellationToken = default)
        => QueryAsync(term, take, cancellationToken);

    private async Task<IReadOnlyList<MenuItemCandidate>> QueryAsync(string? term, int take, CancellationToken cancellationToken)
    {
        var culture = _cultureContext.CurrentCulture;

        // Joining each post to its translations means a post with no translation in the current
        // culture is not listed, and a post with several matching translations yields several
        // rows.
        var query = from post in _dbContext.Set<Post>().AsNoTracking()
                    where post.Status == PostStatus.Published
                          && post.Visibility != PostVisibility.Private
                    from translation in post.Translations
                    where translation.Culture == culture
                    select new { post.Id, translation.Title, post.PublishedOnUtc };

        if (!string.IsNullOrWhiteSpace(term))
        {
            var needle = term.Trim();
            // Only titles containing the trimmed term are kept; a null, empty or whitespace term
            // skips this filter, so a search then returns the same rows as GetRecentAsync.
            query = query.Where(row => row.Title.Contains(needle));
        }

        var rows = await query
            .OrderByDescending(row => row.PublishedOnUtc)
            .Take(Math.Clamp(take, 1, 100))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Each candidate carries the post id and its title in the current culture; the third value
        // is always null here.
        return [.. rows.Select(row => new MenuItemCandidate(row.Id, row.Title, null))];
    }

    /// <summary>
    /// Resolves the picked posts to their active URLs in the target culture; posts without
    /// an active route in that culture are left out.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, MenuLinkTarget>> ResolveAsync(
        IReadOnlyCollection<Guid> objectIds,
        string culture,
        CancellationToken cancellationToken = default)
    {
        var targets = new Dictionary<Guid, MenuLinkTarget>();
        if (objectIds.Count == 0)
        {
            return targets;
        }

        // Duplicate ids are removed before the list is used in the query's Contains filter.
        var ids = objectIds.Distinct().ToList();

        // Status and visibility are checked again here, so ids of posts that are not published or
        // are private produce no link.
        var linkable = await _dbContext.Set<Post>().AsNoTracking()
            .Where(post => ids.Contains(post.Id)
                           && post.Status == PostStatus.Published
                           && post.Visibility != PostVisibility.Private)
            .Select(post => post.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Returning early skips the route and title queries when no id is linkable.
        if (linkable.Count == 0)
        {
            return targets;
        }

        var routes = await _dbContext.Set<ContentRoute>().AsNoTracking()
            .Where(route => route.IsActive
                            && route.EntityType == "post"
                            && route.Culture == culture
                            && linkable.Contains(route.EntityId))
            .Select(route => new { route.EntityId, route.Slug })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var labels = await _dbContext.Set<PostTranslation>().AsNoTracking()
            .Where(translation => translation.Culture == culture && linkable.Contains(translation.PostId))
            .Select(translation => new { translation.PostId, translation.Title })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // ToDictionary throws if two translations of the same post share the culture.
        var titles = labels.ToDictionary(row => row.PostId, row => row.Title);

        // Targets are keyed by route, so a linkable post without an active route in the culture is
        // absent. A post with a route but no translation gets an empty title, and if a post has
        // several active routes, the last one read wins.
        foreach (var route in routes)
        {
            targets[route.EntityId] = new MenuLinkTarget(
                titles.GetValueOrDefault(route.EntityId) ?? string.Empty,
                _cultureContext.BuildContentPath(culture, route.Slug),
                IsAvailable: true);
        }

        return targets;
    }
}
