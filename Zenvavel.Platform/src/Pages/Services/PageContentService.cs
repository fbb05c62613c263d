/*
 * Builds the public view model for one page in the current culture. A single projected query loads
 * the page and its matching translation, and the method returns null when status, visibility or
 * the translation rules out the request. Password protection is resolved before anything that
 * could expose content. Along the way it writes the shared SEO and layout contexts as side
 * effects, so callers get both the returned model and those populated contexts. Title and body
 * then pass through the filter pipeline with the computed preview and cacheability flags.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Extensibility;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Web.PageBuilder;
using Zenvavel.Framework.Web.Seo;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Models;

namespace Zenvavel.Platform.Features.Pages.Services;

public sealed class PageContentService(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    ISeoContext seoContext,
    ICurrentUser currentUser,
    IPermissionChecker permissionChecker,
    IFilterPipeline filters,
    PagePasswordAccessService passwordAccess,
    IContentLayoutContext contentLayout,
    IPageBuilderContentAccessor pageBuilder,
    IPageBuilderContentSummarizer builderSummarizer,
    IEnumerable<IUserDirectory> userDirectories,
    IEnumerable<IWidgetMediaProvider> mediaProviders)
{
    /// <summary>
    /// Only the first registered directory is used; with none registered, the author lookup is
    /// skipped and the author display name stays null.
    /// </summary>
    private readonly IUserDirectory? _users = userDirectories.FirstOrDefault();
    /// <summary>
    /// Same rule as the directory: with no media provider, the featured image and its alt text
    /// remain null.
    /// </summary>
    private readonly IWidgetMediaProvider? _media = mediaProviders.FirstOrDefault();

    public async Task<PagePublicViewModel> BuildAsync(
        Guid pageId,
        bool preview,
        bool editMode = false,
        CancellationToken cancellationToken = default) =>
        await BuildCoreAsync(pageId, null, preview, editMode, cancellationToken).ConfigureAwait(false);

    public async Task<PagePublicViewModel> BuildTranslationAsync(
        Guid pageId,
        Guid pageTranslationId,
        bool preview,
        bool editMode = false,
        CancellationToken cancellationToken = default) =>
        await BuildCoreAsync(pageId, pageTranslationId, preview, editMode, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// When no translation id is given, this takes the first translation whose culture equals the
    /// current culture. With an id, the translation must match both the id and the current culture,
    /// so an id belonging to another culture yields null.
    /// </summary>
    private async Task<PagePublicViewModel> BuildCoreAsync(
        Guid pageId,
        Guid? pageTranslationId,
        bool preview,
        bool editMode,
        CancellationToken cancellationToken)
    {
        var culture = cultureContext.CurrentCulture;
        // One round trip loads the page scalars, the culture/slug pair of every translation (used
        // later for alternate links) and at most one full translation.
        var page = await dbContext.Set<Domain.Page>()
            .AsNoTracking()
            .Where(page => page.Id == pageId)
            .Select(page => new
            {
                page.Status,
                page.Visibility,
                page.PasswordHash,
                page.AuthorId,
                page.FeaturedMediaId,
                page.AllowComments,
                page.PublishedOnUtc,
                page.ModifiedOnUtc,
                page.UseBlankCanvas,
                page.CustomCss,
                page.CustomJs,
                page.HeaderMode,
                page.HeaderPartId,
                page.FooterMode,
                page.FooterPartId,
                Translations = page.Translations.Select(translation => new { translation.Culture, translation.Slug }).ToList(),
                Translation = page.Translations
                    .Where(t => t.Culture == culture && (!pageTranslationId.HasValue || t.Id == pageTranslationId.Value))
                    .Select(t => new
                    {
                        t.Id,
                        t.Title,
                        t.Slug,
                        t.Body,
                        t.Seo
                    })
                    .FirstOrDefault()
            })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // Since && binds tighter than ||, this returns null when the page or its culture
        // translation is missing, or when the page is not published outside preview.
        if (page?.Translation is null || !preview && page.Status != Domain.PageStatus.Published)
        {
            return null;
        }

        var isPrivate = page.Visibility == Domain.PageVisibility.Private;
        // Preview skips the private-page permission check; the permission lookup runs only for
        // private pages outside preview.
        if (isPrivate && !preview && !await CanReadPrivateAsync(cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        var isPasswordProtected = page.Visibility == Domain.PageVisibility.PasswordProtected;
        // A protected page with a blank stored hash always requires a password, because the access
        // check is never consulted for it.
        var requiresPassword = !preview
            && isPasswordProtected
            && (string.IsNullOrWhiteSpace(page.PasswordHash) || !passwordAccess.HasAccess(pageId, page.PasswordHash));

        var author = _users is null
            ? null
            : await _users.FindAsync(page.AuthorId, cancellationToken).ConfigureAwait(false);

        WidgetMediaAsset? media = null;
        // The featured image is not fetched while a password is required, so its URL and alt text
        // stay out of the model and the SEO output.
        if (!requiresPassword && page.FeaturedMediaId is { } featuredMediaId && _media is not null)
        {
            media = await _media.FindAsync(featuredMediaId, cancellationToken).ConfigureAwait(false);
        }

        // Alt text falls back from alt, to title, to file name, and is null when no media was
        // loaded.
        var featuredImageAlt = media?.AltText ?? media?.Title ?? media?.FileName;

        // Records this page's header and footer part choices on the shared layout context for
        // later rendering.
        contentLayout.SetChoices(
            new SiteLayoutPartChoice(page.HeaderMode, page.HeaderPartId),
            new SiteLayoutPartChoice(page.FooterMode, page.FooterPartId));

        var builder = await pageBuilder.ResolveAsync(
            pageId,
            page.Translation.Id,
            preview,
            cancellationToken).ConfigureAwait(false);

        // The summary is requested only when page-builder content was resolved for this
        // translation.
        var builderSummary = builder is null
            ? null
            : await builderSummarizer.SummarizeAsync(pageId, page.Translation.Id, preview, cancellationToken).ConfigureAwait(false);

        // Builder plain text is preferred as the description fallback. A blank or missing summary
        // falls back to the raw body, and nothing is exposed while a password is required.
        var fallbackDescription = requiresPassword
            ? null
            : string.IsNullOrWhiteSpace(builderSummary?.PlainText)
                ? page.Translation.Body
                : builderSummary.PlainText;
        var publicUrl = cultureContext.BuildContentPath(culture, page.Translation.Slug);
        // The featured image passed on is the media URL, or else the builder summary image.
        var seo = BuildSeo(
            page.Translation.Seo,
            requiresPassword,
            isPrivate,
            preview,
            media?.Url ?? builderSummary?.ImageUrl,
            featuredImageAlt);
        seoContext.Title = page.Translation.Title;
        seoContext.Metadata = seo;
        seoContext.DocumentType = SeoDocumentType.Article;
        seoContext.TitleTemplate = SeoTitleTemplateKind.Global;
        seoContext.CanonicalPath = publicUrl;
        seoContext.DescriptionFallback = fallbackDescription;
        seoContext.ImageUrl = requiresPassword
            ? null
            : media?.Url ?? builderSummary?.ImageUrl;
        seoContext.ImageAlt = requiresPassword ? null : featuredImageAlt;
        // Each translation produces one alternate link, flagged current when its culture equals
        // the active culture under a case-insensitive comparison.
        seoContext.Alternates = new List<SeoAlternateLink>(
            page.Translations.Select(translation => new SeoAlternateLink(
                translation.Culture,
                cultureContext.BuildContentPath(translation.Culture, translation.Slug),
                string.Equals(translation.Culture, culture, StringComparison.OrdinalIgnoreCase))));
        seoContext.Breadcrumbs =
        [
            new SeoBreadcrumb("خانه", cultureContext.BuildContentPath(culture, string.Empty)),
            new SeoBreadcrumb(seo.BreadcrumbTitle ?? page.Translation.Title, publicUrl)
        ];
        // Builder tags replace the default page tag, then two site-wide tags are appended and
        // duplicates are removed ordinally. For example, builder tags [page:A, seo:settings] give
        // [page:A, seo:settings, site:metadata].
        var cacheTags = (builder?.CacheTags ?? [$"page:{pageId}"])
            .Concat(
            [
                "seo:settings",
                "site:metadata"
            ])
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // A missing builder counts as cacheable, because null != false is true; only an explicit
        // false from the builder blocks caching.
        var canCache = !preview && !isPrivate && !isPasswordProtected && builder?.IsFullyCacheable != false;
        var publicTitle = await filters.ApplyValueAsync(new ContentTitleFilter(page.Translation.Title, "page", pageId, culture)
        {
            IsPreview = preview,
            CanCache = canCache
        }, cancellationToken).ConfigureAwait(false);
        // While a password is required, the body filter is not run and the content is empty.
        var content = requiresPassword
            ? string.Empty
            : await filters.ApplyValueAsync(new ContentBodyFilter(page.Translation.Body ?? string.Empty, "page", pageId, culture)
            {
                IsPreview = preview,
                CanCache = canCache
            }, cancellationToken).ConfigureAwait(false);

        // The builder version id is withheld while a password is required. Comments are enabled
        // only for non-preview pages that do not currently require a password.
        return new PagePublicViewModel(
            pageId,
            page.Translation.Id,
            publicTitle,
            content,
            requiresPassword ? null : builder?.VersionId,
            preview,
            editMode,
            page.UseBlankCanvas,
            Version(page.CustomCss),
            Version(page.CustomJs),
            canCache,
            cacheTags)
        {
            PublicUrl = publicUrl,
            Culture = culture,
            FeaturedMediaUrl = media?.Url,
            FeaturedMediaAlt = featuredImageAlt,
            AuthorDisplayName = author?.DisplayName ?? author?.UserName,
            PublishedOnUtc = page.PublishedOnUtc,
            ModifiedOnUtc = page.ModifiedOnUtc,
            IsPrivate = isPrivate,
            IsPasswordProtected = isPasswordProtected,
            RequiresPassword = requiresPassword,
            AllowComments = page.AllowComments&& !requiresPassword && !preview
        };
    }

    /// <summary>
    /// Anonymous users are rejected without any permission lookup; the manage permission is checked
    /// only when the read-private permission is not granted.
    /// </summary>
    private async Task<bool> CanReadPrivateAsync(CancellationToken cancellationToken) =>
        currentUser.IsAuthenticated
        && (await permissionChecker.IsGrantedAsync("content.pages.read_private", cancellationToken).ConfigureAwait(false)
            || await permissionChecker.IsGrantedAsync("content.pages.manage", cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Copies the stored metadata into a new instance, so the source object is not changed. Private
    /// or preview pages force noindex, nofollow and noarchive. A required password forces
    /// noimageindex and nosnippet and clears every description and image field. The Twitter image
    /// falls back to the Open Graph source image, then to the featured image.
    /// </summary>
    private static SeoMetadata BuildSeo(
        SeoMetadata? source,
        bool requiresPassword,
        bool isPrivate,
        bool preview,
        string? featuredImage,
        string? featuredImageAlt)
    {
        source ??= new SeoMetadata();
        return new SeoMetadata
        {
            FocusKeyphrase = source.FocusKeyphrase,
            MetaTitle = source.MetaTitle,
            MetaDescription = requiresPassword ? null : source.MetaDescription,
            CanonicalUrl = source.CanonicalUrl,
            NoIndex = source.NoIndex || isPrivate || preview,
            NoFollow = source.NoFollow || isPrivate || preview,
            NoArchive = source.NoArchive || isPrivate || preview,
            NoImageIndex = source.NoImageIndex || requiresPassword,
            NoSnippet = source.NoSnippet || requiresPassword,
            MaxSnippet = source.MaxSnippet,
            MaxVideoPreview = source.MaxVideoPreview,
            MaxImagePreview = source.MaxImagePreview,
            OgTitle = source.OgTitle,
            OgDescription = requiresPassword ? null : source.OgDescription,
            OgImageUrl = requiresPassword ? null : source.OgImageUrl ?? featuredImage,
            OgImageAlt = requiresPassword ? null : source.OgImageAlt ?? featuredImageAlt,
            TwitterCardType = source.TwitterCardType,
            TwitterTitle = source.TwitterTitle,
            TwitterDescription = requiresPassword ? null : source.TwitterDescription,
            TwitterImageUrl = requiresPassword ? null : source.TwitterImageUrl ?? source.OgImageUrl ?? featuredImage,
            BreadcrumbTitle = source.BreadcrumbTitle,
            SchemaType = source.SchemaType,
            ExcludeFromSitemap = source.ExcludeFromSitemap,
            SitemapPriority = source.SitemapPriority,
            SitemapChangeFrequency = source.SitemapChangeFrequency
        };
    }

    /// <summary>
    /// Produces a short cache-busting token: the SHA-256 of the UTF-8 bytes, hex-encoded, cut to
    /// its first 12 characters (48 bits) and lowercased. Blank or whitespace content yields null.
    /// </summary>
    private static string Version(string content) => string.IsNullOrWhiteSpace(content)
        ? null
        : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)))[..12].ToLowerInvariant();
}
