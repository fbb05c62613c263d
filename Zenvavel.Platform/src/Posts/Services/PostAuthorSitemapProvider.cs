using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>
/// Exposes public author pages as low-priority sitemap URLs so search engines can reach
/// bylines and author archives.
/// <para>
/// Gated on the site-level <see cref="SiteSeoSettings.IncludeAuthorsInSitemap"/> toggle.
/// When the toggle is off, or no user directory or settings provider is registered,
/// this provider reports zero nodes.
/// </para>
/// </summary>
/// <remarks>
/// Authors are identified by their distinct <see cref="Post.AuthorId"/> value on published,
/// public posts of a public post type. User names resolve through
/// <see cref="IUserDirectory"/> in a single batch, and any author whose user account cannot
/// be resolved is silently dropped so dead identities never leak into the sitemap.
/// </remarks>
internal sealed class PostAuthorSitemapProvider(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    IPostTypeRegistry postTypes,
    IEnumerable<IUserDirectory> userDirectories,
    IEnumerable<ISiteSeoSettingsProvider> settingsProviders) : ISitemapProvider
{
    /// <summary>
    /// Only the first registered directory and settings provider are used. If none are registered,
    /// IsEnabledAsync treats the provider as disabled.
    /// </summary>
    private readonly IUserDirectory? _users = userDirectories.FirstOrDefault();
    private readonly ISiteSeoSettingsProvider? _settings = settingsProviders.FirstOrDefault();

    public string Key => "authors";

    /// <inheritdoc />
    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        if (!await IsEnabledAsync(cancellationToken).ConfigureAwait(false))
        {
            return 0;
        }

        // Restricting to public post types keeps authors who only write hidden types out of the
        // sitemap.
        var types = postTypes.All.Where(type => type.IsPublic).Select(type => type.SystemName).ToList();
        var authorCount = await dbContext.Set<Post>().AsNoTracking()
            .Where(post => post.Status == PostStatus.Published
                && post.Visibility == PostVisibility.Public
                && types.Contains(post.PostType))
            .Select(post => post.AuthorId)
            .Distinct()
            .CountAsync(cancellationToken)
            .ConfigureAwait(false);

        // Each author yields one URL per language. For example, 12 authors across 3 languages
        // report 36 nodes.
        return authorCount * cultureContext.Languages.Count;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SitemapNode>> GetNodesAsync(
        int skip,
        int take,
        CancellationToken cancellationToken = default)
    {
        // The check for _users repeats the guard inside IsEnabledAsync, so the compiler knows
        // _users is not null at the FindManyAsync call below.
        if (!await IsEnabledAsync(cancellationToken).ConfigureAwait(false) || _users is null)
        {
            return [];
        }

        var types = postTypes.All.Where(type => type.IsPublic).Select(type => type.SystemName).ToList();

        // Latest modification date per author — lets crawlers gauge how fresh each author
        // page is without refetching the profile itself.
        var authorRows = await dbContext.Set<Post>().AsNoTracking()
            .Where(post => post.Status == PostStatus.Published
                && post.Visibility == PostVisibility.Public
                && types.Contains(post.PostType))
            .GroupBy(post => post.AuthorId)
            .Select(group => new
            {
                AuthorId = group.Key,
                ModifiedOnUtc = group.Max(post => post.ModifiedOnUtc ?? post.PublishedOnUtc)
            })
            .OrderBy(row => row.AuthorId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // All author names are resolved in one batch call rather than with one lookup per author.
        var users = await _users
            .FindManyAsync(authorRows.Select(row => row.AuthorId).ToList(), cancellationToken)
            .ConfigureAwait(false);

        var nodes = new List<SitemapNode>();
        // Only authors whose account resolves and has a non-blank user name produce URLs. This
        // filtering is why the number of nodes returned here can be lower than CountAsync, which
        // counts every distinct author.
        foreach (var row in authorRows
            .Where(row => users.TryGetValue(row.AuthorId, out var user)
                && !string.IsNullOrWhiteSpace(user.UserName)))
        {
            // The user name is escaped so that spaces or slashes stay inside a single path segment
            // of the author address.
            var slug = $"author/{Uri.EscapeDataString(users[row.AuthorId].UserName!)}";
            var alternates = new List<SitemapAlternate>();
            alternates.AddRange(cultureContext.Languages.Select(
                language => new SitemapAlternate(language.Code, cultureContext.BuildContentPath(language.Code, slug))));
            // Every language variant of one author shares this same alternates list, so each URL
            // advertises all of its sibling languages.
            nodes.AddRange(cultureContext.Languages.Select(
                language => new SitemapNode(
                    cultureContext.BuildContentPath(language.Code, slug),
                    row.ModifiedOnUtc,
                    SitemapChangeFrequency.Monthly,
                    0.4,
                    alternates)));
        }

        // Skip/Take apply at the expanded-URL level (one row per culture per author).
        return nodes.Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 50_000)).ToList();
    }

    private async Task<bool> IsEnabledAsync(CancellationToken cancellationToken)
    {
        if (_users is null || _settings is null)
        {
            return false;
        }

        var configuration = await _settings.GetAsync(cancellationToken).ConfigureAwait(false);
        return configuration.IncludeAuthorsInSitemap;
    }
}
