/*
 * Builds the public view model for one post, or returns null when the post cannot be shown in the
 * requested culture and mode. BuildAsync reads the post and its translations in one no-tracking
 * query. It then applies type, status, private-visibility and password gates, and gathers the
 * optional author, media and taxonomy data. As side effects it fills the request's shared layout
 * and SEO contexts. Title, body and excerpt pass through the filter pipeline before the model is
 * assembled. Previous/next links come from a second pair of queries over published posts of the
 * same type.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Extensibility;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Web.Seo;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>
/// Reads post data and writes the injected layout and SEO contexts, so those contexts hold this
/// post's values after a successful BuildAsync call.
/// </summary>
public sealed class PostContentService
{
    private readonly PlatformDbContext _dbContext;
    private readonly ICultureContext _cultureContext;
    private readonly IPostTypeRegistry _postTypes;
    private readonly ISeoContext _seoContext;
    private readonly ICurrentUser _currentUser;
    private readonly IPermissionChecker _permissionChecker;
    private readonly IFilterPipeline _filters;
    private readonly PostPasswordAccessService _passwordAccess;
    private readonly IContentLayoutContext _contentLayout;
    /// <summary>
    /// The user directory, media provider and taxonomy service are optional: a null here turns off
    /// author lookup, featured media or terms respectively.
    /// </summary>
    private readonly IUserDirectory? _users;
    private readonly IWidgetMediaProvider? _media;
    private readonly IContentTaxonomyService? _taxonomy;

    public PostContentService(
        PlatformDbContext dbContext,
        ICultureContext cultureContext,
        IPostTypeRegistry postTypes,
        ISeoContext seoContext,
        ICurrentUser currentUser,
        IPermissionChecker permissionChecker,
        IFilterPipeline filters,
        PostPasswordAccessService passwordAccess,
        IContentLayoutContext contentLayout,
        IEnumerable<IUserDirectory> userDirectories,
        IEnumerable<IWidgetMediaProvider> mediaProviders,
        IEnumerable<IContentTaxonomyService> taxonomyServices)
    {
        _dbContext = dbContext;
        _cultureContext = cultureContext;
        _postTypes = postTypes;
        _seoContext = seoContext;
        _currentUser = currentUser;
        _permissionChecker = permissionChecker;
        _filters = filters;
        _passwordAccess = passwordAccess;
        _contentLayout = contentLayout;
        // FirstOrDefault takes the first registration when several exist and yields null when none
        // are registered.
        _users = userDirectories.FirstOrDefault();
        _media = mediaProviders.FirstOrDefault();
        _taxonomy = taxonomyServices.FirstOrDefault();
    }

    /// <summary>
    /// Returns null when the post is missing, has no translation in the resolved culture, has an
    /// unknown type, or fails the publish or private-visibility checks. With preview set, status,
    /// public-type, private and password gates are all bypassed.
    /// </summary>
    public async Task<PostPublicViewModel?> BuildAsync(
        Guid postId,
        bool preview,
        string? requestedCulture = null,
        CancellationToken cancellationToken = default)
    {
        var culture = ResolveCulture(requestedCulture);
        // Projects only the needed columns. It carries every translation's culture and slug for
        // alternate links, plus the full translation for the resolved culture only.
        var post = await _dbContext.Set<Post>()
            .AsNoTracking()
            .Where(item => item.Id == postId)
            .Select(item => new
            {
                item.PostType,
                item.Status,
                item.Visibility,
                item.AuthorId,
                item.FeaturedMediaId,
                item.PublishedOnUtc,
                item.ModifiedOnUtc,
                item.PasswordHash,
                item.Format,
                item.IsSticky,
                item.AllowComments,
                item.HeaderMode,
                item.HeaderPartId,
                item.FooterMode,
                item.FooterPartId,
                Translations = item.Translations.Select(translation => new { translation.Culture, translation.Slug }).ToList(),
                Translation = item.Translations.Where(translation => translation.Culture == culture).Select(translation => new
                {
                    translation.Title,
                    translation.Slug,
                    translation.Body,
                    translation.Excerpt,
                    translation.Seo
                }).FirstOrDefault()
            })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // A post that exists but lacks a translation in the resolved culture is treated the same
        // as a missing post.
        if (post?.Translation is null)
        {
            return null;
        }

        // Layout choices are set once the translation is found, before the type and visibility
        // gates below run.
        _contentLayout.SetChoices(
            new SiteLayoutPartChoice(post.HeaderMode, post.HeaderPartId),
            new SiteLayoutPartChoice(post.FooterMode, post.FooterPartId));

        var descriptor = _postTypes.Find(post.PostType);
        // An unregistered post type fails even in preview. Outside preview, both a Published
        // status and a public type are required.
        if (descriptor is null || (!preview && (post.Status != PostStatus.Published || !descriptor.IsPublic)))
        {
            return null;
        }

        var isPrivate = post.Visibility == PostVisibility.Private;
        // Passes without a permission check when previewing or when the post is not private. Only
        // private posts outside preview reach CanReadPrivateAsync.
        var auditedRead = preview || !isPrivate || await CanReadPrivateAsync(cancellationToken).ConfigureAwait(false);
        if (!auditedRead)
        {
            return null;
        }

        var isPasswordProtected = post.Visibility == PostVisibility.PasswordProtected;
        // Outside preview, a password-protected post with a blank stored hash always requires a
        // password. Otherwise the per-post grant held by PostPasswordAccessService decides.
        var requiresPassword = !preview && isPasswordProtected && (string.IsNullOrWhiteSpace(post.PasswordHash) ||
                               !_passwordAccess.HasAccess(postId, post.PasswordHash));
        // The author is looked up even when a password is required, so the byline stays visible on
        // a locked post.
        var author = _users is null ? null : await _users.FindAsync(post.AuthorId, cancellationToken).ConfigureAwait(false);
        var featuredMedia = requiresPassword
            ? null
            : post.FeaturedMediaId is { } mediaId && _media is not null
                ? await _media.FindAsync(mediaId, cancellationToken).ConfigureAwait(false)
                : null;
        // A missing taxonomy service, or a post absent from the returned map, both produce an
        // empty term list.
        var terms = _taxonomy is null
            ? Array.Empty<ContentTermInfo>()
            : (await _taxonomy.GetEntityTermsAsync("post", [postId], culture, cancellationToken).ConfigureAwait(false))
              .GetValueOrDefault(postId) ?? [];
        var publicUrl = ContentPath(culture, $"{descriptor.RoutePrefix}/{post.Translation.Slug}");
        var seo = BuildSeo(post.Translation.Seo, requiresPassword, isPrivate, preview, featuredMedia?.Url,
            featuredMedia?.AltText ?? featuredMedia?.Title ?? featuredMedia?.FileName);
        _seoContext.Title = post.Translation.Title;
        _seoContext.Metadata = seo;
        _seoContext.DocumentType = SeoDocumentType.Article;
        _seoContext.TitleTemplate = SeoTitleTemplateKind.Content;
        _seoContext.CanonicalPath = publicUrl;
        // Behind a password, the description, image and image alt are withheld. Otherwise the
        // excerpt is preferred over the raw body as the description fallback.
        _seoContext.DescriptionFallback = requiresPassword ? null : post.Translation.Excerpt ?? post.Translation.Body;
        _seoContext.ImageUrl = requiresPassword ? null : featuredMedia?.Url;
        _seoContext.ImageAlt = requiresPassword ? null : featuredMedia?.AltText ?? featuredMedia?.Title ?? featuredMedia?.FileName;
        // Alternate links list only translations whose culture is a configured language, compared
        // case-insensitively. The link in the default language is flagged.
        _seoContext.Alternates = post.Translations
            .Where(translation => _cultureContext.Languages.Any(language => string.Equals(language.Code, translation.Culture, StringComparison.OrdinalIgnoreCase)))
            .Select(translation => new SeoAlternateLink(translation.Culture,
                ContentPath(translation.Culture, $"{descriptor.RoutePrefix}/{translation.Slug}"),
                string.Equals(translation.Culture, _cultureContext.DefaultLanguage.Code, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Crumbs are a fixed root entry, the type's archive (or "posts" without one), at most the
        // first category term, then the post. For example, a post with two categories yields four
        // crumbs, and the last uses BreadcrumbTitle when set.
        _seoContext.Breadcrumbs = new List<SeoBreadcrumb>
        {
            new("خانه", ContentPath(culture, string.Empty)),
            new(descriptor.PluralDisplayName, descriptor.HasArchive ? ContentPath(culture, descriptor.ArchiveSlug) : ContentPath(culture, "posts"))
        }.Concat(terms.Where(term => term.TaxonomySystemName == "category").Take(1)
            .Select(term => new SeoBreadcrumb(term.Name, ContentPath(culture,
                $"category/{term.Slug}")))).Append(new SeoBreadcrumb(seo.BreadcrumbTitle ?? post.Translation.Title, publicUrl)).ToList();
        // The author URL is built only when a user name exists, escaped so it forms one path
        // segment. All category and tag names are listed here, not just the first.
        _seoContext.Article = new SeoArticleData(post.PublishedOnUtc, post.ModifiedOnUtc, author?.DisplayName ?? author?.UserName,
            string.IsNullOrWhiteSpace(author?.UserName) ? null : ContentPath(culture, $"author/{Uri.EscapeDataString(author.UserName)}"),
            terms.Where(term => term.TaxonomySystemName == "category").Select(term => term.Name).ToList(),
            terms.Where(term => term.TaxonomySystemName == "tag").Select(term => term.Name).ToList());

        // Navigation is skipped in preview or when no publish date exists. Reaching this point
        // means auditedRead is true, so private neighbours are included exactly when this post is
        // private.
        var navigation = preview || !post.PublishedOnUtc.HasValue
            ? (Previous: null, Next: null)
            : await GetNavigationAsync(postId, descriptor, post.PublishedOnUtc.Value, culture,
                isPrivate && auditedRead, cancellationToken).ConfigureAwait(false);
        var publicAuthorName = author?.UserName;
        // Password-protected posts are never cacheable, even for a visitor who has already
        // unlocked them.
        var canCache = !preview && !isPrivate && !isPasswordProtected;
        var filteredTitle = await _filters.ApplyValueAsync(new ContentTitleFilter(post.Translation.Title, "post", postId, culture)
        {
            IsPreview = preview,
            CanCache = canCache
        }, cancellationToken).ConfigureAwait(false);
        // When a password is required, the body filter is not run and an empty string is returned;
        // the excerpt likewise becomes null.
        var filteredBody = requiresPassword ? string.Empty : await _filters.ApplyValueAsync(new ContentBodyFilter(post.Translation.Body ?? string.Empty, "post", postId, culture)
        {
            IsPreview = preview,
            CanCache = canCache
        }, cancellationToken).ConfigureAwait(false);
        var filteredExcerpt = requiresPassword ? null : await _filters.ApplyValueAsync(new ContentExcerptFilter(post.Translation.Excerpt, "post", postId, culture)
        {
            IsPreview = preview,
            CanCache = canCache
        }, cancellationToken).ConfigureAwait(false);

        return new PostPublicViewModel
        {
            PostId = postId,
            PostType = post.PostType,
            PostTypeDisplayName = descriptor.SingularDisplayName,
            PostTypeArchiveUrl = descriptor.HasArchive ? ContentPath(culture, descriptor.ArchiveSlug) : ContentPath(culture, "posts"),
            Title = filteredTitle,
            PublicUrl = publicUrl,
            Culture = culture,
            BodyHtml = filteredBody,
            ExcerptHtml = filteredExcerpt,
            AuthorDisplayName = author?.DisplayName ?? publicAuthorName ?? "نویسنده",
            AuthorUrl = string.IsNullOrWhiteSpace(publicAuthorName) ? null : ContentPath(culture, $"author/{Uri.EscapeDataString(publicAuthorName)}"),
            PublishedOnUtc = post.PublishedOnUtc,
            ModifiedOnUtc = post.ModifiedOnUtc,
            FeaturedMediaUrl = featuredMedia?.Url,
            FeaturedMediaAlt = featuredMedia?.AltText ?? featuredMedia?.Title ?? featuredMedia?.FileName,
            Format = post.Format,
            IsSticky = post.IsSticky,
            IsPrivate = isPrivate,
            IsPasswordProtected = isPasswordProtected,
            RequiresPassword = requiresPassword,
            AllowComments = post.AllowComments,
            Preview = preview,
            CanCache = canCache,
            Categories = ToPublicTerms(terms, "category", "category", culture),
            Tags = ToPublicTerms(terms, "tag", "tag", culture),
            Previous = navigation.Previous,
            Next = navigation.Next
        };
    }

    /// <summary>
    /// Matches the requested code case-insensitively and returns the configured language's own
    /// code. Blank or unknown codes fall back to the current culture.
    /// </summary>
    private string ResolveCulture(string? requestedCulture) => !string.IsNullOrWhiteSpace(requestedCulture)
        ? _cultureContext.Languages.FirstOrDefault(item => string.Equals(item.Code, requestedCulture, StringComparison.OrdinalIgnoreCase))?.Code
          ?? _cultureContext.CurrentCulture
        : _cultureContext.CurrentCulture;

    /// <summary>
    /// Requires an authenticated user holding either permission. The manage permission is checked
    /// only when the read-private one is not granted.
    /// </summary>
    private async Task<bool> CanReadPrivateAsync(CancellationToken cancellationToken) =>
        _currentUser.IsAuthenticated &&
        (await _permissionChecker.IsGrantedAsync("content.posts.read_private", cancellationToken).ConfigureAwait(false)
         || await _permissionChecker.IsGrantedAsync("content.posts.manage", cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Finds the nearest published posts of the same type strictly before and strictly after this
    /// publish time. Posts sharing the exact same timestamp are never neighbours.
    /// </summary>
    private async Task<(PostPublicNavigationItem? Previous, PostPublicNavigationItem? Next)> GetNavigationAsync(Guid postId,
        PostTypeDescriptor descriptor,
        DateTimeOffset publishedOnUtc,
        string culture,
        bool includePrivate,
        CancellationToken cancellationToken)
    {
        // Password-protected posts stay in the candidate set; only private posts depend on
        // includePrivate.
        var baseQuery = _dbContext.Set<Post>()
            .AsNoTracking()
            .Where(post => post.Id != postId
                           && post.PostType == descriptor.SystemName
                           && post.Status == PostStatus.Published
                           && (post.Visibility != PostVisibility.Private || includePrivate)
                           && post.PublishedOnUtc != null);
        // SelectMany drops posts lacking a translation in this culture, so the neighbour is the
        // closest post that has one.
        var previous = await baseQuery
            .Where(post => post.PublishedOnUtc < publishedOnUtc)
            .OrderByDescending(post => post.PublishedOnUtc)
            .SelectMany(post => post.Translations.Where(translation => translation.Culture == culture), (post, translation) =>
                new NavigationProjection(translation.Title, translation.Slug))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        var next = await baseQuery
            .Where(post => post.PublishedOnUtc > publishedOnUtc)
            .OrderBy(post => post.PublishedOnUtc)
            .SelectMany(post => post.Translations.Where(translation => translation.Culture == culture), (post, translation) =>
                new NavigationProjection(translation.Title, translation.Slug))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // Either side is null when no qualifying post exists in that direction.
        return (previous is null ? null : new PostPublicNavigationItem(previous.Title, ContentPath(culture, $"{descriptor.RoutePrefix}/{previous.Slug}")),
            next is null ? null : new PostPublicNavigationItem(next.Title, ContentPath(culture, $"{descriptor.RoutePrefix}/{next.Slug}")));
    }

    /// <summary>
    /// Keeps terms whose taxonomy name matches case-insensitively, preserving input order, and
    /// links each one as routePrefix/slug in the given culture.
    /// </summary>
    private IReadOnlyList<PostPublicTerm> ToPublicTerms(IReadOnlyList<ContentTermInfo> terms, string taxonomySystemName, string routePrefix, string culture)
    {
        var visibleTerms = new List<PostPublicTerm>();
        visibleTerms.AddRange(terms.Where(term => string.Equals(term.TaxonomySystemName, taxonomySystemName, StringComparison.OrdinalIgnoreCase))
            .Select(term => new PostPublicTerm(term.Id, term.Name, ContentPath(culture, $"{routePrefix}/{term.Slug}"))));
        return visibleTerms;
    }

    /// <summary>
    /// Every public URL in this class goes through the culture context, so culture prefixing stays
    /// in one place.
    /// </summary>
    private string ContentPath(string culture, string slug) => _cultureContext.BuildContentPath(culture, slug);

    /// <summary>
    /// A null source is treated as default metadata.
    /// </summary>
    private static SeoMetadata BuildSeo(SeoMetadata? source,
        bool requiresPassword,
        bool isPrivate,
        bool preview,
        string? featuredImage,
        string? featuredImageAlt)
    {
        // Private and preview content is kept out of search indexes; content behind
        // a password drops its descriptions and images.
        var metadata = source ?? new SeoMetadata();
        // The robots flags can only be switched on here, never cleared. For example, a source with
        // NoIndex false on a private post yields true. Twitter's image falls back to the Open
        // Graph image, then to the featured image.
        return new SeoMetadata
        {
            FocusKeyphrase = metadata.FocusKeyphrase,
            MetaTitle = metadata.MetaTitle,
            MetaDescription = requiresPassword ? null : metadata.MetaDescription,
            CanonicalUrl = metadata.CanonicalUrl,
            NoIndex = metadata.NoIndex || isPrivate || preview,
            NoFollow = metadata.NoFollow || isPrivate || preview,
            NoArchive = metadata.NoArchive || isPrivate || preview,
            NoImageIndex = metadata.NoImageIndex || requiresPassword,
            NoSnippet = metadata.NoSnippet || requiresPassword,
            MaxSnippet = metadata.MaxSnippet,
            MaxVideoPreview = metadata.MaxVideoPreview,
            MaxImagePreview = metadata.MaxImagePreview,
            OgTitle = metadata.OgTitle,
            OgDescription = requiresPassword ? null : metadata.OgDescription,
            OgImageUrl = requiresPassword ? null : metadata.OgImageUrl ?? featuredImage,
            OgImageAlt = requiresPassword ? null : metadata.OgImageAlt ?? featuredImageAlt,
            TwitterCardType = metadata.TwitterCardType,
            TwitterTitle = metadata.TwitterTitle,
            TwitterDescription = requiresPassword ? null : metadata.TwitterDescription,
            TwitterImageUrl = requiresPassword ? null : metadata.TwitterImageUrl ?? metadata.OgImageUrl ?? featuredImage,
            BreadcrumbTitle = metadata.BreadcrumbTitle,
            SchemaType = metadata.SchemaType,
            ExcludeFromSitemap = metadata.ExcludeFromSitemap,
            SitemapPriority = metadata.SitemapPriority,
            SitemapChangeFrequency = metadata.SitemapChangeFrequency
        };
    }

    /// <summary>
    /// Carries only title and slug out of the navigation queries, so full translation rows are not
    /// loaded.
    /// </summary>
    private sealed record NavigationProjection(string Title, string Slug);
}
