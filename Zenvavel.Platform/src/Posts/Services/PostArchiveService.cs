/*
 * Builds the view model for public post archive pages: all posts or a site search, one public post
 * type, one category or tag term, and one author's posts. Each public entry method turns its route
 * input into an ArchiveRequest holding the title, description, filters and canonical path. It
 * returns null when the target is unknown, not public or needs a service that is absent.
 * BuildAsync then runs one shared query over published posts translated into the current culture,
 * counts and pages it, and batch-loads authors, media and terms for that page's rows only. The
 * optional services are each resolved once, and their parts fall back to empty results when
 * absent.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Web.Seo;
using Zenvavel.Platform.Content.Domain;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Taxonomy.Domain;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>
/// Holds no per-request state besides its constructor dependencies, so one instance can build many
/// archives in sequence.
/// </summary>
public sealed class PostArchiveService(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    IPostTypeRegistry postTypes,
    ISeoContext seoContext,
    ICurrentUser currentUser,
    IPermissionChecker permissionChecker,
    IEnumerable<IUserDirectory> userDirectories,
    IEnumerable<IWidgetMediaProvider> mediaProviders,
    IEnumerable<IContentTaxonomyService> taxonomyServices,
    IEnumerable<ISiteSeoSettingsProvider> seoSettingsProviders,
    ITranslator translator)
{
    /// <summary>
    /// Used as the calculator's page size and in the skip and take of the paged query, so a change
    /// affects both the page count and the row window together.
    /// </summary>
    private const int PageSize = 12;
    /// <summary>
    /// Passed to the pagination calculator as the upper limit for page numbers.
    /// </summary>
    private const int MaxPage = 100_000;

    /// <summary>
    /// Only the first registered implementation is used, or null if none is registered; a null here
    /// makes author archives return null and leaves item author names to the fallback text.
    /// </summary>
    private readonly IUserDirectory? _users = userDirectories.FirstOrDefault();
    private readonly IWidgetMediaProvider? _media = mediaProviders.FirstOrDefault();
    private readonly IContentTaxonomyService? _taxonomy = taxonomyServices.FirstOrDefault();
    private readonly ISiteSeoSettingsProvider? _seoSettings = seoSettingsProviders.FirstOrDefault();

    /// <summary>
    /// The title argument is used only when there is no search; a search always gets its own title
    /// built around the normalized term.
    /// </summary>
    public Task<PostArchiveViewModel?> BuildAllAsync(
        string? search,
        int page,
        string? title = null,
        string? canonicalPath = null,
        CancellationToken cancellationToken = default)
    {
        string? normalizedSearch = NormalizeSearch(search);
        // An empty or whitespace canonical path falls back to "/posts"; the same path is the
        // search form action and the base of the paging links.
        string archivePath = string.IsNullOrWhiteSpace(canonicalPath) ? "/posts" : canonicalPath;
        PostArchiveKind kind = normalizedSearch is null ? PostArchiveKind.Blog : PostArchiveKind.Search;
        // Translator lookups take a key and a default text; the search title embeds the trimmed
        // term, which is at most 100 characters long.
        string resolvedTitle = normalizedSearch is null
            ? title ?? translator["posts.archive.all_title", "همه مطالب"]
            : translator.Format("posts.archive.search_title", "نتایج جست‌وجو برای «{0}»", normalizedSearch);
        // Only the plain listing gets a description; search results get none.
        string resolvedDescription = normalizedSearch is null
            ? translator["posts.archive.all_description", "آخرین مطالب منتشرشده"]
            : null!;

        return BuildAsync(
            new ArchiveRequest(
                kind,
                resolvedTitle,
                resolvedDescription,
                SearchAction: archivePath,
                CanonicalPath: archivePath,
                Search: normalizedSearch),
            page,
            cancellationToken);
    }

    /// <summary>
    /// Returns null for unknown, non-public or archive-less post types, so the caller can treat
    /// them as not found.
    /// </summary>
    public async Task<PostArchiveViewModel?> BuildPostTypeAsync(
        string postType,
        string? search,
        int page,
        CancellationToken cancellationToken = default)
    {
        PostTypeDescriptor? descriptor = postTypes.Find(postType);
        if (descriptor is null || !descriptor.IsPublic || !descriptor.HasArchive)
        {
            return null;
        }

        string? normalizedSearch = NormalizeSearch(search);
        string resolvedTitle = normalizedSearch is null
            ? descriptor.PluralDisplayName
            : translator.Format("posts.archive.search_in_title", "جست‌وجو در {0}: «{1}»", descriptor.PluralDisplayName, normalizedSearch);
        PostArchiveKind kind = normalizedSearch is null ? PostArchiveKind.PostType : PostArchiveKind.Search;

        // The descriptor's SystemName is the fourth positional argument, which sets
        // ArchiveRequest.PostType and narrows the query to that one type.
        return await BuildAsync(
            new ArchiveRequest(
                kind,
                resolvedTitle,
                descriptor.Description,
                descriptor.SystemName,
                Search: normalizedSearch,
                CanonicalPath: $"/{descriptor.ArchiveSlug}",
                SearchAction: $"/{descriptor.ArchiveSlug}"),
            page,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Needs the taxonomy service and a public term found by taxonomy name, slug and current
    /// culture; otherwise returns null.
    /// </summary>
    public async Task<PostArchiveViewModel?> BuildTermAsync(
        string taxonomySystemName,
        string slug,
        int page,
        CancellationToken cancellationToken = default)
    {
        if (_taxonomy is null)
        {
            return null;
        }

        ContentTermArchiveInfo? term = await _taxonomy.FindPublicTermAsync(taxonomySystemName, slug, cultureContext.CurrentCulture, cancellationToken).ConfigureAwait(false);
        if (term is null)
        {
            return null;
        }

        // Only "category", in any letter case, is a category; every other taxonomy gets the Tag
        // kind, a tag title and a "/tag/" canonical path.
        bool isCategory = string.Equals(taxonomySystemName, "category", StringComparison.OrdinalIgnoreCase);
        PostArchiveKind kind = isCategory ? PostArchiveKind.Category : PostArchiveKind.Tag;
        string title = isCategory
            ? translator.Format("posts.archive.category_title", "دسته: {0}", term.Name)
            : translator.Format("posts.archive.tag_title", "برچسب: {0}", term.Name);

        // IncludedTermIds becomes the term filter, so a post related to any one of those ids is
        // listed; the breadcrumb uses the SEO breadcrumb title when set, else the term name.
        return await BuildAsync(
            new ArchiveRequest(
                kind,
                title,
                term.Description,
                TermIds: term.IncludedTermIds,
                CanonicalPath: $"/{(isCategory ? "category" : "tag")}/{term.Slug}",
                Metadata: term.Seo,
                BreadcrumbTitle: term.Seo.BreadcrumbTitle ?? term.Name,
                Alternates: term.Alternates),
            page,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when there is no user directory, the user name is blank or no user matches it.
    /// </summary>
    public async Task<PostArchiveViewModel?> BuildAuthorAsync(string userName, int page, CancellationToken cancellationToken = default)
    {
        if (_users is null || string.IsNullOrWhiteSpace(userName))
        {
            return null;
        }

        UserDirectoryEntry? author = await _users.FindByUserNameAsync(userName, cancellationToken).ConfigureAwait(false);
        // The canonical path escapes the user name, so "a b" gives "/author/a%20b"; the search
        // action is "/posts", so a search from this page searches all posts.
        return author is null
            ? null
            : await BuildAsync(
                new ArchiveRequest(
                    PostArchiveKind.Author,
                    translator.Format("posts.archive.author_title", "نوشته‌های {0}", author.DisplayName),
                    null,
                    AuthorId: author.Id,
                    SearchAction: "/posts",
                    CanonicalPath: $"/author/{Uri.EscapeDataString(author.UserName)}",
                    BreadcrumbTitle: author.DisplayName),
                page,
                cancellationToken).ConfigureAwait(false);
    }

    private async Task<PostArchiveViewModel?> BuildAsync(
        ArchiveRequest request,
        int requestedPage,
        CancellationToken cancellationToken)
    {
        string culture = cultureContext.CurrentCulture;
        // Private posts are kept in the query only when this check passes; other visibilities are
        // always included.
        bool includePrivate = await CanReadPrivateAsync(cancellationToken).ConfigureAwait(false);
        // When the request has no post type, this list limits the query to public types.
        List<string> publicTypeNames = postTypes.All
            .Where(descriptor => descriptor.IsPublic)
            .Select(descriptor => descriptor.SystemName)
            .ToList();
        // Maps each row back to its descriptor by name, ignoring case. Rows come either from this
        // public list or from a type BuildPostTypeAsync already checked as public.
        Dictionary<string, PostTypeDescriptor> publicDescriptors = postTypes.All
            .Where(descriptor => descriptor.IsPublic)
            .ToDictionary(descriptor => descriptor.SystemName, StringComparer.OrdinalIgnoreCase);

        // Translation cultures are compared to it with exact equality inside the query.
        string normalizedLanguage = culture;
        // A post is listed only if its publish time is set and not in the future and it has at
        // least one translation in the current culture.
        IQueryable<Post> query = dbContext.Set<Post>()
            .AsNoTracking()
            .Include(post => post.Translations)
            .Where(post =>
                post.PublishedOnUtc != null &&
                post.PublishedOnUtc <= DateTimeOffset.UtcNow &&
                post.Translations.Any(translation => translation.Culture == normalizedLanguage))
            .Where(post => includePrivate || post.Visibility != PostVisibility.Private);
        // Reported as SortOrder on the result and not used to choose the ordering.
        const string FeaturedOrder = "featured_then_recent";

        // The term is lowered so it matches the ToLower() columns below, and percent and
        // underscore signs are removed; for example "50%_Off" becomes "50off".
        string? search = request.Search?.ToLowerInvariant().Replace("%", "", StringComparison.Ordinal).Replace("_", "", StringComparison.Ordinal);
        if (!string.IsNullOrWhiteSpace(request.PostType))
        {
            query = query.Where(post => post.PostType == request.PostType);
        }
        else
        {
            query = query.Where(post => publicTypeNames.Contains(post.PostType));
        }

        if (request.AuthorId is { } authorId)
        {
            query = query.Where(post => post.AuthorId == authorId);
        }

        // The set is copied to a list for the query's Contains, and a relation counts only when
        // its entity type is Post.RouteEntityType.
        if (request.TermIds is { Count: > 0 })
        {
            List<Guid> termIds = request.TermIds.ToList();
            query = query.Where(post => dbContext.Set<ContentTermRelation>().Any(relation =>
                relation.EntityId == post.Id &&
                relation.EntityType == Post.RouteEntityType &&
                termIds.Contains(relation.TermId)));
        }

        // A post matches when its translation in the current language contains the term in its
        // title, slug, excerpt or body, or when one of its terms in that language
        // contains it in its name or description. The slug is compared without lowering its case.
        if (!string.IsNullOrWhiteSpace(search))
        {
            query = query.Where(post =>
                post.Translations.Any(translation =>
                    translation.Culture == normalizedLanguage &&
                    ((translation.Title.ToLower().Contains(search) ||
                      translation.Slug.Contains(search) ||
                      (translation.Excerpt != null && translation.Excerpt.ToLower().Contains(search)) ||
                      (translation.Body != null && translation.Body.ToLower().Contains(search)))
                        || dbContext.Set<ContentTermRelation>().Any(relation =>
                            relation.EntityId == post.Id &&
                            relation.EntityType == Post.RouteEntityType &&
                            dbContext.Set<Term>().Any(term =>
                                term.Id == relation.TermId &&
                                term.Translations.Any(termTranslation =>
                                    termTranslation.Culture == normalizedLanguage &&
                                    (termTranslation.Name.ToLower().Contains(search) ||
                                     (termTranslation.Description != null && termTranslation.Description.ToLower().Contains(search)))))))));
        }

        // Sticky posts come first, then newer posts. Id breaks ties so the order is stable from
        // page to page when publish times are equal. The SortOrder constant describes this order.
        // The order is set on the posts, before the projection, so the provider can translate it.
        IQueryable<ArchiveProjection> items = query
            .OrderByDescending(post => post.IsSticky)
            .ThenByDescending(post => post.PublishedOnUtc)
            .ThenByDescending(post => post.Id)
            .Select(post => new ArchiveProjection(
            post.Id,
            post.PostType,
            post.Visibility,
            post.AuthorId,
            post.FeaturedMediaId,
            post.IsSticky,
            post.PublishedOnUtc,
            post.Translations.Where(translation => translation.Culture == normalizedLanguage).Select(translation => translation.Title).FirstOrDefault()!,
            post.Translations.Where(translation => translation.Culture == normalizedLanguage).Select(translation => translation.Slug).FirstOrDefault()!,
            post.Translations.Where(translation => translation.Culture == normalizedLanguage).Select(translation => translation.Excerpt).FirstOrDefault()!));

        // Counting runs before paging, so the calculator can give the real total of pages. Pages
        // are limited to MaxPage, and the skip is (CurrentPage - 1) * 12. For
        // example, page 3 skips 24 rows.
        int total = await items.CountAsync(cancellationToken).ConfigureAwait(false);
        // The calculator turns the requested page and the total into CurrentPage, TotalPages and
        // the next and previous flags and page numbers used below.
        PostArchivePaginationRange pagination = new PostArchivePaginationCalculator(
                PageSize,
                MaxPage)
            .Calculate(
                requestedPage,
                total);
        // Runs the same filtered and ordered query a second time, now limited to one page of rows.
        List<ArchiveProjection> projections = await items
            .Skip((pagination.CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // One batched lookup for the distinct authors on this page; authors not found fall back to
        // the default name later.
        List<Guid> authorIds = projections.Select(item => item.AuthorId).Distinct().ToList();
        IReadOnlyDictionary<Guid, UserDirectoryEntry> authors = _users is null
            ? new Dictionary<Guid, UserDirectoryEntry>()
            : await _users.FindManyAsync(authorIds, cancellationToken).ConfigureAwait(false);

        // Featured media of password-protected posts is left out of the lookup, so their images
        // are never loaded.
        List<Guid> mediaIds = projections
            .Where(item => item.Visibility != PostVisibility.PasswordProtected)
            .Select(item => item.FeaturedMediaId)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
        IReadOnlyDictionary<Guid, WidgetMediaAsset> media = _media is null
            ? new Dictionary<Guid, WidgetMediaAsset>()
            : await _media.FindManyAsync(mediaIds, cancellationToken).ConfigureAwait(false);

        List<Guid> postIds = projections.Select(item => item.Id).ToList();
        // Terms are fetched with the entity type "post" for this page's ids only, in the current
        // culture.
        IReadOnlyDictionary<Guid, IReadOnlyList<ContentTermInfo>> terms = _taxonomy is null
            ? new Dictionary<Guid, IReadOnlyList<ContentTermInfo>>()
            : await _taxonomy.GetEntityTermsAsync("post", postIds, culture, cancellationToken).ConfigureAwait(false);

        PostArchiveItemViewModel[] viewItems = projections.Select(row =>
        {
            PostTypeDescriptor descriptor = publicDescriptors[row.PostType];
            authors.TryGetValue(row.AuthorId, out UserDirectoryEntry? author);
            // The name falls back from display name to user name to the translated default text.
            string authorName = author?.DisplayName ?? author?.UserName ?? translator["posts.archive.author_fallback", "نویسنده"];
            // Only an author with a non-blank user name gets a link, built in the same escaped
            // form as the author archive path.
            string? authorUrl = string.IsNullOrWhiteSpace(author?.UserName)
                ? null
                : $"/author/{Uri.EscapeDataString(author.UserName)}";
            bool isProtected = row.Visibility == PostVisibility.PasswordProtected;
            // No image when the post is protected, has no featured media id, or its id is missing
            // from the loaded media.
            WidgetMediaAsset? image = isProtected || row.FeaturedMediaId is not { } mediaId ? null : media.GetValueOrDefault(mediaId);
            IReadOnlyList<ContentTermInfo> postTerms = terms.GetValueOrDefault(row.Id) ?? Array.Empty<ContentTermInfo>();

            // The post URL joins the descriptor's route prefix and the translated slug, and the
            // excerpt is hidden for protected posts. Categories link under "/category/" and tags
            // under "/tag/".
            return new PostArchiveItemViewModel
            {
                PostId = row.Id,
                PostType = row.PostType,
                PostTypeDisplayName = descriptor.SingularDisplayName,
                Title = row.Title,
                Url = ContentPath(culture, $"/{descriptor.RoutePrefix}/{row.Slug}"),
                ExcerptHtml = isProtected ? null : row.Excerpt,
                AuthorDisplayName = authorName,
                AuthorUrl = authorUrl,
                PublishedOnUtc = row.PublishedOnUtc,
                FeaturedMediaUrl = image?.Url,
                FeaturedMediaAlt = image?.AltText ?? image?.Title ?? image?.FileName,
                IsSticky = row.IsSticky,
                IsPrivate = row.Visibility == PostVisibility.Private,
                IsPasswordProtected = isProtected,
                Categories = ToPublicTerms(postTerms, "category", "category", culture),
                Tags = ToPublicTerms(postTerms, "tag", "tag", culture)
            };
        }).ToArray();

        // Each alternate path is trimmed of slashes and built through the culture context; it is
        // marked as default when its culture equals the default language code, ignoring case. No
        // alternates give an empty array.
        IReadOnlyList<SeoAlternateLink> alternates = request.Alternates?.Select(alternate => new SeoAlternateLink(
                alternate.Culture,
                cultureContext.BuildContentPath(alternate.Culture, alternate.Path.Trim('/')),
                string.Equals(alternate.Culture, cultureContext.DefaultLanguage.Code, StringComparison.OrdinalIgnoreCase)))
            .ToArray()
            ?? Array.Empty<SeoAlternateLink>();
        SiteSeoSettingsSnapshot? siteSeoSettings = _seoSettings is null
            ? null
            : await _seoSettings.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        // HasFilters is true whenever a post type, search, author or term set is present, so post
        // type, term and author archives always report filters.
        return new PostArchiveViewModel
        {
            Kind = request.Kind,
            Title = request.Title,
            Description = request.Description,
            PostType = request.PostType,
            SearchTerm = request.Search,
            SearchAction = request.SearchAction,
            CanonicalPath = request.CanonicalPath,
            Metadata = request.Metadata,
            BreadcrumbTitle = request.BreadcrumbTitle,
            SeoContext = seoContext.Current,
            SiteSeoSettings = siteSeoSettings,
            Items = viewItems,
            Page = pagination.CurrentPage,
            TotalPages = pagination.TotalPages,
            TotalCount = total,
            HasNextPage = pagination.HasNextPage,
            HasPreviousPage = pagination.HasPreviousPage,
            NextPageUrl = pagination.HasNextPage
                ? BuildArchivePath(request.CanonicalPath, request.Search, pagination.NextPage)
                : null,
            PreviousPageUrl = pagination.HasPreviousPage
                ? BuildArchivePath(request.CanonicalPath, request.Search, pagination.PreviousPage)
                : null,
            SortOrder = FeaturedOrder,
            HasFilters = request.PostType is not null || request.Search is not null || request.AuthorId is not null || request.TermIds is { Count: > 0 },
            Alternates = alternates
        };
    }

    /// <summary>
    /// Anonymous users never see private posts. The manage permission is checked only when
    /// read_private is not granted.
    /// </summary>
    private async Task<bool> CanReadPrivateAsync(CancellationToken cancellationToken)
    {
        return currentUser.IsAuthenticated &&
            (await permissionChecker.IsGrantedAsync("content.posts.read_private", cancellationToken).ConfigureAwait(false) ||
             await permissionChecker.IsGrantedAsync("content.posts.manage", cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Trims the input, turns null or empty into null and keeps at most the first 100 characters; a
    /// 150-character search keeps 100.
    /// </summary>
    private static string? NormalizeSearch(string? search)
    {
        string? trimmed = search?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed[..Math.Min(trimmed.Length, 100)];
    }

    /// <summary>
    /// Keeps only terms of the given taxonomy, ignoring case, in their input order, each linked
    /// under the given route prefix.
    /// </summary>
    private IReadOnlyList<PostPublicTerm> ToPublicTerms(IReadOnlyList<ContentTermInfo> terms, string taxonomySystemName, string routePrefix, string culture)
    {
        List<PostPublicTerm> values = new();
        values.AddRange(terms
            .Where(term => string.Equals(term.TaxonomySystemName, taxonomySystemName, StringComparison.OrdinalIgnoreCase))
            .Select(term => new PostPublicTerm(
                term.Id,
                term.Name,
                ContentPath(culture, $"/{routePrefix}/{term.Slug}"))));

        return values;
    }

    /// <summary>
    /// Slashes are trimmed from both ends before the culture context builds the path, so "/blog/x/"
    /// is passed as "blog/x".
    /// </summary>
    private string ContentPath(string culture, string path) => cultureContext.BuildContentPath(culture, path.Trim('/'));

    /// <summary>
    /// A blank path falls back to "/posts". For example ("/posts", "a b", 2) gives
    /// "/posts?s=a%20b&amp;page=2", and page 1 adds no page parameter, so ("/tag/x", null, 1) gives
    /// "/tag/x".
    /// </summary>
    private static string BuildArchivePath(string? path, string? search, int page)
    {
        string basePath = string.IsNullOrWhiteSpace(path) ? "/posts" : path;
        var query = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(search))
        {
            query.Add("s=" + Uri.EscapeDataString(search));
        }

        if (page > 1)
        {
            query.Add("page=" + page);
        }

        return query.Count == 0 ? basePath : basePath + "?" + string.Join('&', query);
    }

    /// <summary>
    /// Carries one archive's filters and page metadata into BuildAsync; callers set what they need
    /// by name and the others keep the defaults shown.
    /// </summary>
    private sealed record ArchiveRequest(
        PostArchiveKind Kind,
        string Title,
        string Description,
        string? PostType = null,
        IReadOnlySet<Guid>? TermIds = null,
        Guid? AuthorId = null,
        string? Search = null,
        string SearchAction = "/posts",
        string CanonicalPath = "/posts",
        SeoMetadata? Metadata = null,
        string? BreadcrumbTitle = null,
        IReadOnlyList<SeoAlternateLink>? Alternates = null);

    /// <summary>
    /// Title, Slug and Excerpt come from the current-culture translation, which the base filter
    /// requires each post to have.
    /// </summary>
    private sealed record ArchiveProjection(
        Guid Id,
        string PostType,
        PostVisibility Visibility,
        Guid AuthorId,
        Guid? FeaturedMediaId,
        bool IsSticky,
        DateTimeOffset? PublishedOnUtc,
        string Title,
        string Slug,
        string Excerpt);
}
