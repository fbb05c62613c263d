using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Content.Domain;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Settings;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>
/// Builds the protocol-agnostic feed document for all posts, one post type, a category (with its
/// descendants), a tag or an author, in the current culture. Feeds are anonymous: private posts
/// never appear, and password-protected posts appear with their title and link only.
/// </summary>
public sealed class PostFeedService(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    IPostTypeRegistry postTypes,
    ISettingsService settings,
    IEnumerable<IUserDirectory> userDirectories,
    IEnumerable<IContentTaxonomyService> taxonomyServices,
    IEnumerable<ISiteSeoSettingsProvider> seoSettingsProviders)
{
    private readonly IUserDirectory? _users = userDirectories.FirstOrDefault();
    private readonly IContentTaxonomyService? _taxonomy = taxonomyServices.FirstOrDefault();
    private readonly ISiteSeoSettingsProvider? _seoSettings = seoSettingsProviders.FirstOrDefault();

    /// <summary>
    /// Null when the scope's value names no public post type, no public term or no author, so the
    /// caller answers not found.
    /// </summary>
    public async Task<PostFeedDocument?> BuildAsync(PostFeedRequest request, string baseUrl, PathString feedPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var culture = cultureContext.CurrentCulture;
        var publicTypes = postTypes.All.Where(item => item.IsPublic)
            .ToDictionary(item => item.SystemName, StringComparer.OrdinalIgnoreCase);
        var site = _seoSettings is null ? null : await _seoSettings.GetAsync(cancellationToken).ConfigureAwait(false);
        var siteName = string.IsNullOrWhiteSpace(site?.SiteName) ? baseUrl : site.SiteName;
        var now = DateTimeOffset.UtcNow;
        var posts = dbContext.Set<Post>().AsNoTracking().Where(post =>
            post.Status == PostStatus.Published && post.PublishedOnUtc != null && post.PublishedOnUtc <= now
            && post.Visibility != PostVisibility.Private);
        string title;
        string description = site?.Tagline ?? string.Empty;
        string homePath;

        switch (request.Scope)
        {
            case PostFeedScope.PostType:
                if (request.Value is null || !publicTypes.TryGetValue(request.Value, out var descriptor))
                    return null;
                var typeName = descriptor.SystemName;
                posts = posts.Where(post => post.PostType == typeName);
                title = $"{descriptor.PluralDisplayName} — {siteName}";
                description = descriptor.Description ?? description;
                homePath = descriptor.HasArchive ? descriptor.ArchiveSlug : "posts";
                break;
            case PostFeedScope.Category or PostFeedScope.Tag:
                var taxonomy = request.Scope == PostFeedScope.Category ? "category" : "tag";
                var term = _taxonomy is null || string.IsNullOrWhiteSpace(request.Value)
                    ? null
                    : await _taxonomy.FindPublicTermAsync(taxonomy, request.Value, culture, cancellationToken).ConfigureAwait(false);
                if (term is null)
                    return null;
                var termIds = term.IncludedTermIds.ToList();
                posts = posts.Where(post => dbContext.Set<ContentTermRelation>().Any(relation =>
                    relation.EntityType == Post.RouteEntityType && relation.EntityId == post.Id && termIds.Contains(relation.TermId)));
                title = $"{term.Name} — {siteName}";
                description = term.Description ?? description;
                homePath = $"{taxonomy}/{term.Slug}";
                break;
            case PostFeedScope.Author:
                var author = _users is null || string.IsNullOrWhiteSpace(request.Value)
                    ? null
                    : await _users.FindByUserNameAsync(request.Value, cancellationToken).ConfigureAwait(false);
                if (author is null)
                    return null;
                posts = posts.Where(post => post.AuthorId == author.Id);
                title = $"{author.DisplayName} — {siteName}";
                homePath = "author/" + Uri.EscapeDataString(author.UserName);
                break;
            default:
                title = siteName;
                homePath = string.Empty;
                break;
        }

        var typeNames = publicTypes.Keys.ToList();
        var options = await settings.GetAsync<PostDiscussionSettings>(cancellationToken).ConfigureAwait(false);
        var full = string.Equals(options.FeedContentMode, "full", StringComparison.Ordinal);
        var rows = await posts.Where(post => typeNames.Contains(post.PostType))
            .SelectMany(post => post.Translations.Where(translation => translation.Culture == culture), (post, translation) => new
            {
                post.Id,
                post.PostType,
                post.AuthorId,
                post.Visibility,
                PublishedOnUtc = post.PublishedOnUtc!.Value,
                ModifiedOnUtc = post.ModifiedOnUtc ?? post.PublishedOnUtc!.Value,
                translation.Title,
                translation.Slug,
                translation.Excerpt,
                translation.Body,
            })
            .OrderByDescending(row => row.PublishedOnUtc).ThenByDescending(row => row.Id)
            .Take(Math.Clamp(options.FeedItemCount, 5, 100))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var authors = _users is null
            ? new Dictionary<Guid, UserDirectoryEntry>()
            : await _users.FindManyAsync(rows.Select(row => row.AuthorId).Distinct().ToList(), cancellationToken).ConfigureAwait(false);
        var terms = _taxonomy is null
            ? new Dictionary<Guid, IReadOnlyList<ContentTermInfo>>()
            : await _taxonomy.GetEntityTermsAsync(Post.RouteEntityType, rows.Select(row => row.Id).ToList(), culture, cancellationToken).ConfigureAwait(false);

        var items = rows.Select(row =>
        {
            var hidden = row.Visibility == PostVisibility.PasswordProtected;
            var author = authors.GetValueOrDefault(row.AuthorId);
            return new PostFeedItem(
                row.Id,
                row.Title,
                Absolute(baseUrl, culture, $"{publicTypes[row.PostType].RoutePrefix}/{row.Slug}"),
                hidden ? null : row.Excerpt,
                hidden || !full ? null : row.Body,
                author?.DisplayName ?? author?.UserName,
                row.PublishedOnUtc,
                row.ModifiedOnUtc,
                (terms.GetValueOrDefault(row.Id) ?? []).Select(item => item.Name).ToList());
        }).ToList();

        // An empty feed has nothing newer than the epoch; the ETag covers everything the document
        // shows, so any edit, new post or setting change gives a new tag.
        var lastModified = items.Count == 0 ? DateTimeOffset.UnixEpoch : items.Max(item => item.ModifiedOnUtc);
        var fingerprint = new StringBuilder().Append(culture).Append('|').Append(title).Append('|').Append(description)
            .Append('|').Append(full);
        foreach (var item in items)
            fingerprint.Append('|').Append(item.Id).Append(':').Append(item.ModifiedOnUtc.UtcTicks).Append(':').Append(item.Title)
                .Append(':').Append(item.AuthorName).Append(':').Append(string.Join(',', item.Categories));
        var etag = "\"" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint.ToString())))[..32] + "\"";

        return new PostFeedDocument(
            title,
            description,
            Absolute(baseUrl, culture, homePath),
            baseUrl.TrimEnd('/') + feedPath.Value,
            culture,
            items,
            lastModified,
            etag);
    }

    private string Absolute(string baseUrl, string culture, string path)
        => baseUrl.TrimEnd('/') + cultureContext.BuildContentPath(culture, path.Trim('/'));
}
