/*
 * Turns a site's front-page setting, or the Posts page, into a ContentRenderResult. It picks one
 * injected route handler or front-page source and lets that component build the result. Handlers
 * are matched on EntityType "page" and sources on Key, both ignoring case, and the first match is
 * taken. When nothing matches, the result is null rather than an exception. The Posts page reuses
 * the "posts.latest" source, with its title looked up through the "page" menu item source.
 */
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Web.Content;

namespace Zenvavel.Platform.Content.Services;

/// <summary>
/// Builds a content page to render, by delegating to the owning module's
/// <see cref="IContentRouteHandler"/> and <see cref="IFrontPageSource"/>. Assembles no
/// <c>ContentView</c>—every prepared view belongs to the module that owns the content.
/// </summary>
public sealed class SiteContentPageRenderer(
    IEnumerable<ISiteContentPagePolicyProvider> policyProviders,
    IEnumerable<IContentRouteHandler> routeHandlers,
    IEnumerable<IFrontPageSource> frontPageSources,
    IMenuItemSourceRegistry menuItemSources)
{
    private readonly IEnumerable<IContentRouteHandler> routeHandlers = routeHandlers;
    private readonly IEnumerable<IFrontPageSource> frontPageSources = frontPageSources;
    private readonly IMenuItemSourceRegistry menuItemSources = menuItemSources;
    /// <summary>
    /// Taken once at construction from the first registered provider. Any later providers in the
    /// sequence are never consulted.
    /// </summary>
    private readonly ISiteContentPagePolicyProvider? _policy = policyProviders.FirstOrDefault();

    /// <summary>
    /// With no provider registered, SiteContentPages.Default is returned directly and nothing is
    /// awaited.
    /// </summary>
    public async Task<SiteContentPages> GetPolicyAsync(CancellationToken cancellationToken = default) =>
        _policy is null ? SiteContentPages.Default : await _policy.GetAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Builds the page named by the site's front-page setting, or <see langword="null"/> when
    /// that setting is empty or its target falls back to the start page.
    /// </summary>
    public async Task<ContentRenderResult?> BuildFrontPageAsync(
        SiteFrontPage frontPage,
        string? canonicalPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(frontPage);

        // Page mode needs a PageId and Source mode needs a non-empty SourceKey. Any other mode, or
        // a mode missing its value, gives null. For example, Mode Source with SourceKey "" returns
        // null without searching the sources. Only the Source branch passes canonicalPath, and it
        // passes no page title.
        return frontPage.Mode switch
        {
            FrontPageMode.Page when frontPage.PageId is { } pageId =>
                await this.BuildPageAsync(pageId, cancellationToken).ConfigureAwait(false),
            FrontPageMode.Source when frontPage.SourceKey is { Length: > 0 } key =>
                await this.BuildSourceAsync(key, new FrontPageRenderContext(PageTitle: null, canonicalPath), cancellationToken).ConfigureAwait(false),
            _ => null,
        };
    }

    /// <summary>Builds the Posts module's page, rendered through the same latest-posts source as its route.</summary>
    public async Task<ContentRenderResult?> BuildPostsPageAsync(
        Guid pageId,
        string culture,
        string canonicalPath,
        CancellationToken cancellationToken = default)
    {
        // The title is null when no "page" menu item source is registered or the page has no
        // label. The posts source is still built in that case.
        var title = await this.ResolvePageTitleAsync(pageId, culture, cancellationToken).ConfigureAwait(false);

        return await this.BuildSourceAsync(
            "posts.latest",
            new FrontPageRenderContext(title, canonicalPath),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each read copies the injected sources into a new list wrapped read-only. Callers therefore
    /// never get the injected sequence itself, and each read enumerates it again.
    /// </summary>
    public IReadOnlyList<IFrontPageSource> Sources
    {
        get
        {
            var frontPageSources = new List<IFrontPageSource>();
            frontPageSources.AddRange(this.frontPageSources);

            return frontPageSources.AsReadOnly();
        }
    }

    private async Task<ContentRenderResult?> BuildPageAsync(Guid pageId, CancellationToken cancellationToken)
    {
        // Always builds with preview false. If no handler has EntityType "page" in any letter
        // case, the front page yields null.
        var handler = this.routeHandlers.FirstOrDefault(item =>
            string.Equals(item.EntityType, "page", StringComparison.OrdinalIgnoreCase));

        return handler is null
            ? null
            : await handler.BuildAsync(pageId, preview: false, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ContentRenderResult?> BuildSourceAsync(
        string key,
        FrontPageRenderContext context,
        CancellationToken cancellationToken)
    {
        // Keys compare ordinally ignoring case, so "Posts.Latest" finds a source keyed
        // "posts.latest".
        var source = this.frontPageSources.FirstOrDefault(item =>
            string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));

        return source is null
            ? null
            : await source.BuildAsync(context, cancellationToken).ConfigureAwait(false);
    }

    private async Task<string?> ResolvePageTitleAsync(Guid pageId, string culture, CancellationToken cancellationToken)
    {
        var provider = this.menuItemSources.Find("page");
        if (provider is null)
        {
            return null;
        }

        // Only the one id is asked for. A missing entry and an empty or null label both end as
        // null.
        var resolved = await provider.ResolveAsync([pageId], culture, cancellationToken).ConfigureAwait(false);
        return resolved.TryGetValue(pageId, out var target) && !string.IsNullOrEmpty(target.Label)
            ? target.Label
            : null;
    }
}
