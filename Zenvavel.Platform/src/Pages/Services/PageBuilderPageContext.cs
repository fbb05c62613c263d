/*
 * Loads and saves the page builder's view of one page and one of its translations, using the
 * platform database context. Reads run untracked and filter on both the page id and the
 * translation id, so a translation id that belongs to another page yields null. Publishing,
 * permission checks, layout-part normalization and cache eviction are resolved from the service
 * provider at call time. Saving validates all input first, then loads the tracked page with its
 * translations, applies the changes, commits, and evicts the page's cache tags.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Framework.Web.PageBuilder;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.Seo;
using Zenvavel.Platform.Content.Services;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Services;

internal sealed class PageBuilderPageContext : IPageBuilderPageContext
{
    private readonly PlatformDbContext dbContext;
    private readonly ICultureContext cultureContext;
    private readonly IServiceProvider services;

    public PageBuilderPageContext(PlatformDbContext dbContext, ICultureContext cultureContext, IServiceProvider services)
    {
        this.dbContext = dbContext;
        this.cultureContext = cultureContext;
        this.services = services;
    }

    /// <summary>
    /// True only when the translation exists and its PageId matches, so callers can reject an id
    /// pair taken from separate sources.
    /// </summary>
    public Task<bool> TranslationBelongsToPageAsync(Guid pageId, Guid pageTranslationId, CancellationToken cancellationToken = default)
        => dbContext.Set<PageTranslation>().AsNoTracking().AnyAsync(translation => translation.Id == pageTranslationId && translation.PageId == pageId, cancellationToken);

    public async Task<PageBuilderPageInfo?> GetPageAsync(Guid pageId, Guid pageTranslationId, CancellationToken cancellationToken = default)
    {
        var row = await dbContext.Set<Page>()
            .AsNoTracking()
            .SelectMany(page => page.Translations, (page, translation) => new { page, translation })
            .Where(x => x.page.Id == pageId && x.translation.Id == pageTranslationId)
            .Select(x => new { x.translation.Title, x.translation.Slug, x.translation.Culture, IsPublished = x.page.Status == PageStatus.Published, Translations = x.page.Translations.Select(item => new { item.Id, item.Culture }).ToList() })
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (row == null) return null;
        // Keys are culture codes compared case-insensitively, so a stored "FA" still matches a
        // configured language code "fa".
        var existing = row.Translations.ToDictionary(item => item.Culture, item => item.Id, StringComparer.OrdinalIgnoreCase);
        // Keeps the order of the configured languages and drops any language without a translation
        // of this page; the entry whose code equals the open translation's culture is flagged.
        var languages = cultureContext.Languages
            .Where(language => existing.ContainsKey(language.Code))
            .Select(language => new PageBuilderLanguageInfo(existing[language.Code], language.Code, language.NativeName, string.Equals(language.Code, row.Culture, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // When the translation's culture is not a configured language, the display name falls back
        // to the raw culture code.
        var current = cultureContext.Languages.FirstOrDefault(language => string.Equals(language.Code, row.Culture, StringComparison.OrdinalIgnoreCase));
        return new PageBuilderPageInfo(row.Title, row.Slug, row.IsPublished, row.Culture, current?.NativeName ?? row.Culture, languages);
    }

    public Task<Result> SetPublishedAsync(Guid pageId, bool published, CancellationToken cancellationToken = default)
        => services.GetRequiredService<PageService>().SetPublishedAsync(pageId, published, cancellationToken);

    public async Task<PageBuilderPageSettings?> GetPageSettingsAsync(Guid pageId, Guid pageTranslationId, CancellationToken cancellationToken = default)
    {
        // Checked before the query so the projection can return null instead of the script; users
        // without the permission never receive it, and canEditJs tells the editor why.
        var canEditJs = await services.GetRequiredService<IPermissionChecker>().IsGrantedAsync("content.pages.custom_js", cancellationToken).ConfigureAwait(false);
        var row = await dbContext.Set<Page>()
            .AsNoTracking()
            .SelectMany(page => page.Translations, (page, translation) => new { page, translation })
            .Where(x => x.page.Id == pageId && x.translation.Id == pageTranslationId)
            .Select(x => new
            {
                x.translation.Title, x.page.UseBlankCanvas, x.page.CustomCss, CustomJs = canEditJs ? x.page.CustomJs : null,
                IsPublished = x.page.Status == PageStatus.Published, x.page.HeaderMode, x.page.HeaderPartId, x.page.FooterMode,
                x.page.FooterPartId, x.translation.Seo
            })
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (row == null) return null;
        var normalizer = services.GetRequiredService<ContentLayoutChoiceNormalizer>();
        var settings = new PageBuilderPageSettings(row.Title, row.UseBlankCanvas, row.CustomCss, row.CustomJs, row.IsPublished, canEditJs, SeoEditorModel.From(row.Seo))
        {
            HeaderMode = row.HeaderMode, HeaderPartId = row.HeaderPartId, FooterMode = row.FooterMode, FooterPartId = row.FooterPartId,
            LayoutParts = await normalizer.GetOptionsAsync(cancellationToken).ConfigureAwait(false)
        };
        return settings;
    }

    public async Task<Result> SavePageSettingsAsync(Guid pageId, Guid pageTranslationId, PageBuilderPageSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Length is checked before trimming, so a 398-character title with two spaces on each side
        // (402) is rejected even though it would be stored as 398 characters.
        if (string.IsNullOrWhiteSpace(settings.Title) || settings.Title.Length > 400)
            return Result.Failure(new Error("page.title", "عنوان برگه معتبر نیست."));
        var seo = settings.Seo.Normalize();
        if (seo.IsFailure)
            return Result.Failure(seo.Error);
        var normalizer = services.GetRequiredService<ContentLayoutChoiceNormalizer>();
        var header = await normalizer.NormalizeAsync(settings.HeaderMode, settings.HeaderPartId, SiteLayoutPartKind.Header, cancellationToken).ConfigureAwait(false);
        var footer = await normalizer.NormalizeAsync(settings.FooterMode, settings.FooterPartId, SiteLayoutPartKind.Footer, cancellationToken).ConfigureAwait(false);
        // When both header and footer fail, the header's error is the one returned.
        if (header.IsFailure || footer.IsFailure)
            return Result.Failure(header.IsFailure ? header.Error : footer.Error);
        // Loaded tracked, and only after every validation step, so any failure above returns
        // without modifying an entity.
        var page = await dbContext.Set<Page>().Include(p => p.Translations).FirstOrDefaultAsync(p => p.Id == pageId, cancellationToken).ConfigureAwait(false);
        var translation = page?.Translations.FirstOrDefault(t => t.Id == pageTranslationId);
        if (page == null || translation == null)
            return Result.Failure(new Error("page.not_found", "برگه یافت نشد."));
        translation.Title = settings.Title.Trim();
        translation.Seo = seo.Value;
        page.UseBlankCanvas = settings.UseBlankCanvas;
        page.HeaderMode = header.Value.Mode; page.HeaderPartId = header.Value.PartId;
        page.FooterMode = footer.Value.Mode; page.FooterPartId = footer.Value.PartId;
        page.CustomCss = CssSanitizer.Sanitize(settings.CustomCss);
        // Without the permission the stored script is left as it is; this matters because
        // GetPageSettingsAsync sends such users null, and writing that back would erase the
        // script.
        if (await services.GetRequiredService<IPermissionChecker>().IsGrantedAsync("content.pages.custom_js", cancellationToken).ConfigureAwait(false))
        {
            var js = settings.CustomJs?.Trim();
            // Whitespace-only input clears the script; longer input is cut to its first 100,000
            // characters, so a 120,000-character script keeps 100,000.
            page.CustomJs = string.IsNullOrEmpty(js) ? null : js[..Math.Min(js.Length, 100_000)];
        }
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Eviction follows the commit so rebuilt cache entries read the new values; the sitemap
        // tag is included because title and SEO data may have changed.
        await services.GetRequiredService<ICacheTagInvalidator>().EvictAsync(new[] { $"page:{pageId}", "seo:sitemap" }, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }
}
