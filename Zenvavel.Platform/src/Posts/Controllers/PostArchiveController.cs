/*
 * Serves the public post archive pages: all posts, one post type, a category or tag, or one
 * author's posts. Each action resolves the route culture first and returns 404 for an unknown one.
 * It then asks PostArchiveService for a view model and hands it to Render. Culture selection
 * stores the content culture in HttpContext.Items and sets the current culture and UI culture
 * before the model is built. Render turns a missing model or an out-of-range page into 404 with
 * cache storage off; otherwise it sets cache tags and variation and renders the one shared archive
 * view.
 */
using System.Globalization;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Features.Posts.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;

namespace Zenvavel.Platform.Features.Posts.Controllers;

[AllowAnonymous]
public sealed class PostArchiveController : Controller
{
    private readonly PostArchiveService _archives;
    private readonly ICultureContext _cultureContext;

    /// <summary>
    /// Every action renders this one view; only the model differs.
    /// </summary>
    public const string ArchiveView = "PostArchive";

    public PostArchiveController(PostArchiveService archives, ICultureContext cultureContext)
    {
        _archives = archives;
        _cultureContext = cultureContext;
    }

    [OutputCache(PolicyName = "ZenvavelPostArchive")]
    public async Task<IActionResult> All(
        [FromRoute] string? culture,
        [FromQuery(Name = "s")] string? search,
        [FromQuery] int page = 1,
        CancellationToken cancellationToken = default)
    {
        if (!SelectCulture(culture))
        {
            return NotFound();
        }

        PostArchiveViewModel model = await _archives
            .BuildAllAsync(search, page, null, null, cancellationToken)
            .ConfigureAwait(false);
        return Render(model);
    }

    [OutputCache(PolicyName = "ZenvavelPostArchive")]
    public async Task<IActionResult> Type(
        string postType,
        [FromRoute] string? culture,
        [FromQuery(Name = "s")] string? search,
        [FromQuery] int page = 1,
        CancellationToken cancellationToken = default)
    {
        if (!SelectCulture(culture))
        {
            return NotFound();
        }

        PostArchiveViewModel model = await _archives
            .BuildPostTypeAsync(postType, search, page, cancellationToken)
            .ConfigureAwait(false);
        return Render(model);
    }

    [OutputCache(PolicyName = "ZenvavelPostArchive")]
    public async Task<IActionResult> Category(
        string slug,
        [FromRoute] string? culture,
        [FromQuery] int page = 1,
        CancellationToken cancellationToken = default)
    {
        if (!SelectCulture(culture))
        {
            return NotFound();
        }

        // Category and Tag differ only in the taxonomy name given to BuildTermAsync, and neither
        // reads a search query.
        PostArchiveViewModel model = await _archives
            .BuildTermAsync("category", slug, page, cancellationToken)
            .ConfigureAwait(false);
        return Render(model);
    }

    [OutputCache(PolicyName = "ZenvavelPostArchive")]
    public async Task<IActionResult> Tag(
        string slug,
        [FromRoute] string? culture,
        [FromQuery] int page = 1,
        CancellationToken cancellationToken = default)
    {
        if (!SelectCulture(culture))
        {
            return NotFound();
        }

        PostArchiveViewModel model = await _archives
            .BuildTermAsync("tag", slug, page, cancellationToken)
            .ConfigureAwait(false);
        return Render(model);
    }

    [OutputCache(PolicyName = "ZenvavelPostArchive")]
    public async Task<IActionResult> Author(
        string userName,
        [FromRoute] string? culture,
        [FromQuery] int page = 1,
        CancellationToken cancellationToken = default)
    {
        if (!SelectCulture(culture))
        {
            return NotFound();
        }

        PostArchiveViewModel model = await _archives
            .BuildAuthorAsync(userName, page, cancellationToken)
            .ConfigureAwait(false);
        return Render(model);
    }

    /// <summary>
    /// An empty or missing culture selects the default language. A non-empty code matches only
    /// non-default languages, case-insensitively, so a request naming the default language's own
    /// code returns false and the action answers 404.
    /// </summary>
    private bool SelectCulture(string? requestedCulture)
    {
        if (string.IsNullOrWhiteSpace(requestedCulture))
        {
            HttpContext.Items["zenvavel.content-culture"] =
                _cultureContext.DefaultLanguage.Code;
            ApplyRequestCulture(_cultureContext.DefaultLanguage.Code);
            return true;
        }

        LanguageInfo? selected = _cultureContext.Languages.FirstOrDefault(item =>
            !item.IsDefault &&
            string.Equals(
                item.Code,
                requestedCulture,
                StringComparison.OrdinalIgnoreCase));
        if (selected is null)
        {
            return false;
        }

        HttpContext.Items["zenvavel.content-culture"] =
            selected.Code;
        ApplyRequestCulture(selected.Code);
        return true;
    }

    /// <summary>
    /// Culture and UI culture are set together so that formatting and resource lookup agree.
    /// GetCultureInfo throws for a name it does not recognise, but the codes passed here come from
    /// the configured languages.
    /// </summary>
    private static void ApplyRequestCulture(string culture)
    {
        var selected = CultureInfo.GetCultureInfo(culture);
        CultureInfo.CurrentCulture = selected;
        CultureInfo.CurrentUICulture = selected;
    }

    private IActionResult Render(PostArchiveViewModel? model)
    {
        // A page past the last one is 404 only when there are results. With TotalCount 25 and
        // TotalPages 3, page 4 is not found, while TotalCount 0 renders any page number as an
        // empty archive.
        if (model is null || (model.TotalCount > 0 && model.Page > model.TotalPages))
        {
            // Storage is switched off before returning 404 so the not-found response is not kept
            // under the archive cache policy.
            DisableOutputCache();
            return NotFound();
        }

        ConfigureOutputCache(model);
        return View(ArchiveView, model);
    }

    private void ConfigureOutputCache(PostArchiveViewModel model)
    {
        // The feature is absent when output caching is not active for the request; the page is
        // then rendered with no cache settings.
        var cacheFeature = HttpContext.Features.Get<IOutputCacheFeature>();
        if (cacheFeature is null)
        {
            return;
        }

        // Pages for signed-in users or with private items are never stored
        // in the shared output cache.
        bool cacheable = User.Identity?.IsAuthenticated != true &&
            model.Items.All(item => !item.IsPrivate);
        // This is set both ways, so a policy default cannot store a page that is personal or holds
        // private items.
        cacheFeature.Context.AllowCacheStorage = cacheable;
        if (!cacheable)
        {
            return;
        }

        // The policy already varies the cache key by culture before the action runs, which keeps
        // pages in different languages from sharing one cache entry; this names the same culture.
        cacheFeature.Context.CacheVaryByRules.VaryByValues["culture"] =
            _cultureContext.CurrentCulture;
        // The tags let these pages be evicted when posts, SEO settings or site metadata change.
        // Each distinct post type adds one more tag, compared case-insensitively, so items typed
        // "post", "Post" and "page" add only "posts:post" and "posts:page".
        cacheFeature.Context.Tags.Add("posts:all");
        cacheFeature.Context.Tags.Add("seo:settings");
        cacheFeature.Context.Tags.Add("site:metadata");
        foreach (string postType in model.Items.Select(item => item.PostType)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cacheFeature.Context.Tags.Add("posts:" + postType);
        }
    }

    private void DisableOutputCache()
    {
        var cacheFeature = HttpContext.Features.Get<IOutputCacheFeature>();
        if (cacheFeature is not null)
        {
            cacheFeature.Context.AllowCacheStorage = false;
        }
    }
}
