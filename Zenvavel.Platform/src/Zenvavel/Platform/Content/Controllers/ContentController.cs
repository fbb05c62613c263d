using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.Seo;
using System.Globalization;
using Zenvavel.Platform.Content.Services;

namespace Zenvavel.Platform.Content.Controllers;

/// <summary>A content's public address: <c>/{culture}/{slug}</c>. It owns the rendering shell — the
/// UI culture is pinned to the URL culture (never the session/cookie, which can differ per device
/// and silently switch language), the matching route supplies the existing-language SEO
/// alternates, and the entity's loader supplies everything else. Nothing here knows what a
/// "post" or a "page" is.</summary>
public sealed class ContentController : Controller
{
    private readonly IContentRouteService _routes;
    private readonly ICultureContext _cultureContext;
    private readonly ISeoContext _seoContext;
    private readonly IContentLanguageContext _languageContext;
    private readonly SiteContentPageRenderer _contentPages;
    private readonly IEnumerable<IContentRouteHandler> _handlers;

    public ContentController(
        IContentRouteService routes,
        ICultureContext cultureContext,
        ISeoContext seoContext,
        IContentLanguageContext languageContext,
        SiteContentPageRenderer contentPages,
        IEnumerable<IContentRouteHandler> handlers)
    {
        _routes = routes;
        _cultureContext = cultureContext;
        _seoContext = seoContext;
        _languageContext = languageContext;
        _contentPages = contentPages;
        _handlers = handlers;
    }

    /// <summary>
    /// The catch-all template with the highest Order is matched only after every other route has
    /// failed, so this action never shadows a more specific endpoint.
    /// </summary>
    [HttpGet("{**slug}", Order = int.MaxValue)]
    // Authenticated requests are never cacheable (ConfigureOutputCache allows storage only for an
    // anonymous identity and an explicitly cacheable handler profile).
    [OutputCache(PolicyName = "ZenvavelPublicContent")]
    public async Task<IActionResult> Resolve(string slug, CancellationToken cancellationToken)
    {
        // A null slug arrives for the bare root; treating it as empty resolves it under the
        // default language.
        var (culture, contentSlug) = SplitCulture(slug ?? string.Empty);
        // The resolved culture is stored per request so later stages can read the content language
        // without parsing the path again.
        HttpContext.Items["zenvavel.content-culture"] = culture;
        // Culture must be applied before resolving and rendering, so that formatting and resource
        // lookups in the view follow the URL language.
        ApplyRequestCulture(culture);

        var resolved = await _routes.ResolveAsync(culture, contentSlug, cancellationToken);
        if (resolved is null)
        {
            return NotFound();
        }

        // The posts list is checked before the handler lookup because it is a page row that
        // renders through a different builder.
        if (await BuildPostsPageAsync(resolved, culture, contentSlug, cancellationToken) is { } postsPage)
        {
            // Alternates are filled before the view runs, since the layout reads them while
            // rendering.
            await PopulateAlternatesAsync(resolved, cancellationToken);
            ConfigureOutputCache(postsPage.Cache);
            return View(postsPage.ViewName, postsPage.Model);
        }

        // Entity types compare case-insensitively, and the first registered handler wins if two
        // claim the same type.
        var handler = _handlers.FirstOrDefault(h => string.Equals(h.EntityType, resolved.EntityType, StringComparison.OrdinalIgnoreCase));
        if (handler is null)
        {
            // A route whose entity type has no renderer is a broken registration, not a missing page.
            return NotFound();
        }

        var result = await handler.BuildAsync(resolved.EntityId, preview: false, cancellationToken);
        if (result is null)
        {
            // The route row can briefly outlive the content it pointed at (the entity was unpublished
            // elsewhere). This is not a stored 404 result; mark the response non-cacheable and fall
            // through to the theme's ordinary not-found page.
            DisableOutputCache();
            return NotFound();
        }

        await PopulateAlternatesAsync(resolved, cancellationToken);
        ConfigureOutputCache(result.Cache);
        return View(result.ViewName, result.Model);
    }

    /// <summary>The posts list owns the configured slug. Every other page keeps the generic route-by-entity
    /// lookup, so moving the list changes no URLs and a title edit still needs no redirect machinery.</summary>
    private async Task<ContentRenderResult?> BuildPostsPageAsync(ResolvedRoute resolved, string culture, string slug, CancellationToken cancellationToken)
    {
        if (!string.Equals(resolved.EntityType, "page", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var policy = await _contentPages.GetPolicyAsync(cancellationToken);
        // The posts list path is rebuilt from the request culture and slug, so pagination links
        // keep the address the visitor used.
        return policy.PostsPageId == resolved.EntityId
            ? await _contentPages.BuildPostsPageAsync(resolved.EntityId, culture, _cultureContext.BuildContentPath(culture, slug), cancellationToken)
            : null;
    }

    /// <summary>Returns the request culture and the content slug with a single language segment removed.
    /// The row's real culture stays authoritative because the default language may own that same first
    /// slug segment.</summary>
    private (string Culture, string Slug) SplitCulture(string slug)
    {
        // Only the first segment can be a language code; a slug like "fa/about/team" splits into
        // "fa" and "about/team".
        var separator = slug.IndexOf('/', StringComparison.Ordinal);
        var first = separator < 0 ? slug : slug[..separator];
        // The default language is excluded, so its code as a first segment stays part of the slug
        // rather than being stripped.
        if (first.Length > 0 && _cultureContext.Languages.FirstOrDefault(item =>
            !item.IsDefault && string.Equals(item.Code, first, StringComparison.OrdinalIgnoreCase)) is { } language)
        {
            // With no separator, as in "fa", the whole slug was the language code and the content
            // slug becomes empty.
            return (language.Code, separator < 0 ? string.Empty : slug[(separator + 1)..]);
        }

        return (_cultureContext.DefaultLanguage.Code, slug);
    }

    private static void ApplyRequestCulture(string culture)
    {
        // GetCultureInfo throws CultureNotFoundException for a code the runtime does not
        // recognise, so every configured language code must be a valid culture name.
        var info = CultureInfo.GetCultureInfo(culture);
        CultureInfo.CurrentCulture = info;
        CultureInfo.CurrentUICulture = info;
    }

    private async Task PopulateAlternatesAsync(ResolvedRoute resolved, CancellationToken cancellationToken)
    {
        var targets = await _routes.GetEntityRoutesAsync(resolved.EntityType, resolved.EntityId, cancellationToken);
        // With no routes, neither the language switcher links nor the SEO alternates are set.
        if (targets.Count == 0)
        {
            return;
        }

        var defaultCulture = _cultureContext.DefaultLanguage.Code;
        var configured = _cultureContext.Languages;
        var alternates = new List<SeoAlternateLink>();
        var contentLinks = new List<KeyValuePair<string, string>>();
        foreach (var route in targets)
        {
            // Redirecting is not implied: /en/ and /fa/ address distinct translations of the same entity.
            if (!configured.Any(language => string.Equals(language.Code, route.Culture, StringComparison.OrdinalIgnoreCase)))
            {
                // A stale row for a removed language is not a viable alternate URL.
                continue;
            }

            var isDefault = string.Equals(route.Culture, defaultCulture, StringComparison.OrdinalIgnoreCase);
            var link = _cultureContext.BuildContentPath(route.Culture, route.Slug);
            contentLinks.Add(new KeyValuePair<string, string>(route.Culture, link));
            alternates.Add(new SeoAlternateLink(route.Culture, link, isDefault));
        }

        _languageContext.SetAlternates(contentLinks);
        // A single alternate only points back at the current page, so hreflang links are emitted
        // only when at least two languages exist.
        if (alternates.Count > 1)
        {
            // The master layout prefers a response-scoped alternate set whenever it is non-empty.
            _seoContext.Alternates = alternates;
        }
    }

    private void ConfigureOutputCache(ContentCacheProfile? profile)
    {
        var feature = HttpContext.Features.Get<IOutputCacheFeature>();
        // The feature is absent when output caching middleware is not in the pipeline, and the
        // response is then served uncached.
        if (feature is null)
        {
            return;
        }

        // Cache only fully composed anonymous HTML.
        var authenticated = User.Identity?.IsAuthenticated == true;
        // A missing profile counts as not cacheable.
        var allow = profile?.IsCacheable == true && !authenticated;
        feature.Context.AllowCacheStorage = allow;
        if (!allow)
        {
            return;
        }

        // The policy already varies the cache key by culture before the action runs (separate
        // entries per language for the same path); this names the same culture.
        feature.Context.CacheVaryByRules.VaryByValues["culture"] =
            _cultureContext.CurrentCulture;
        // Tags let content edits evict exactly the cached pages that depend on them.
        foreach (var tag in profile!.Tags)
        {
            feature.Context.Tags.Add(tag);
        }
    }

    private void DisableOutputCache()
    {
        var feature = HttpContext.Features.Get<IOutputCacheFeature>();
        if (feature is not null)
        {
            feature.Context.AllowCacheStorage = false;
        }
    }
}
