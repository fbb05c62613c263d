/*
 * Builds navigation menu trees for the current site and culture, and returns them either as
 * NavMenuNode trees or as the slimmer WidgetMenuItem trees. Lookups by id, system name or location
 * each resolve a menu id and then go through BuildAsync. BuildAsync keeps the finished tree in
 * HybridCache, keyed per site, menu and culture and tagged "menu:{id}". On a miss, BuildTreeAsync
 * loads the menu's items with the translation for that culture and resolves linked objects through
 * source providers, one batch per source type. It then assembles the tree from the root level
 * down, skipping items it cannot show.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Menus.Domain;

namespace Zenvavel.Platform.Features.Menus.Services;

public sealed class MenuRenderService : IWidgetMenuProvider, INavMenuRenderer
{
    /// <summary>
    /// Applied only to built menu trees in BuildAsync, giving both the in-process and distributed
    /// copies five minutes; the location mapping passes no options.
    /// </summary>
    private static readonly HybridCacheEntryOptions CacheOptions = new()
    {
        Expiration = TimeSpan.FromMinutes(5),
        LocalCacheExpiration = TimeSpan.FromMinutes(5)
    };

    private readonly PlatformDbContext _dbContext;
    private readonly ICultureContext _cultureContext;
    private readonly IMenuItemSourceRegistry _sourceRegistry;
    private readonly HybridCache _cache;
    private readonly ISiteContext _siteContext;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public MenuRenderService(
        PlatformDbContext dbContext,
        ICultureContext cultureContext,
        IMenuItemSourceRegistry sourceRegistry,
        HybridCache cache,
        ISiteContext siteContext,
        IHttpContextAccessor httpContextAccessor)
    {
        _dbContext = dbContext;
        _cultureContext = cultureContext;
        _sourceRegistry = sourceRegistry;
        _cache = cache;
        _siteContext = siteContext;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task<IReadOnlyList<NavMenuNode>> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await BuildAsync(id, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<NavMenuNode>> GetBySystemNameAsync(string systemName, CancellationToken cancellationToken = default)
    {
        // Null or blank names return an empty list without querying.
        if (string.IsNullOrWhiteSpace(systemName))
        {
            return Array.Empty<NavMenuNode>();
        }

        // The cast to Guid? makes a missing name come back as null rather than Guid.Empty. This
        // name lookup is not cached; only the tree built from the id is.
        var menuId = await _dbContext.Set<Menu>()
            .AsNoTracking()
            .Where(menu => menu.SystemName == systemName)
            .Select(menu => (Guid?)menu.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        return menuId is null
            ? Array.Empty<NavMenuNode>()
            : await BuildAsync(menuId.Value, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<NavMenuNode>> GetByLocationAsync(string locationId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(locationId))
        {
            return Array.Empty<NavMenuNode>();
        }

        // A cached page that shows a location's menu is evicted with the assignments, as the
        // mapping below is.
        TagOutputCache("menu-locations");
        // The key is scoped to the site through SiteCacheKey, and the context and location travel
        // in the state tuple so the factory lambda stays static and captures nothing.
        var menuId = await _cache.GetOrCreateAsync(
                SiteCacheKey.For(_siteContext, "zenvavel:menu-location:" + locationId),
                (Dbx: _dbContext, LocationId: locationId),
                static async (state, ct) => await state.Dbx.Set<MenuLocationAssignment>()
                    .AsNoTracking()
                    .Where(assignment => assignment.LocationId == state.LocationId)
                    .Select(assignment => (Guid?)assignment.MenuId)
                    .FirstOrDefaultAsync(ct)
                    .ConfigureAwait(false),
                tags: ["menu-locations"],
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        return menuId is null
            ? Array.Empty<NavMenuNode>()
            : await BuildAsync(menuId.Value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// These explicit implementations reuse BuildAsync, so widget callers and navigation callers
    /// share the same cached trees.
    /// </summary>
    async Task<IReadOnlyList<WidgetMenuItem>> IWidgetMenuProvider.GetByIdAsync(Guid id, CancellationToken cancellationToken)
    {
        return ToWidgetItems(await BuildAsync(id, cancellationToken).ConfigureAwait(false));
    }

    async Task<IReadOnlyList<WidgetMenuItem>> IWidgetMenuProvider.GetBySystemNameAsync(string systemName, CancellationToken cancellationToken)
    {
        return ToWidgetItems(await GetBySystemNameAsync(systemName, cancellationToken).ConfigureAwait(false));
    }

    public async Task<IReadOnlyList<WidgetMenuSummary>> ListAsync(CancellationToken cancellationToken = default)
    {
        return await _dbContext.Set<Menu>()
            .AsNoTracking()
            .OrderBy(menu => menu.Name)
            .Select(menu => new WidgetMenuSummary(menu.Id, menu.Name))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Recursively converts each node and its children, keeping only label, URL and target; CSS
    /// classes, icons and mega-menu settings are dropped. An empty list converts to an empty list.
    /// </summary>
    private static IReadOnlyList<WidgetMenuItem> ToWidgetItems(IReadOnlyList<NavMenuNode> nodes)
    {
        var items = new List<WidgetMenuItem>();
        items.AddRange(nodes.Select(node => new WidgetMenuItem(
            node.Label,
            node.Url,
            node.Target,
            ToWidgetItems(node.Children))));
        return items.AsReadOnly();
    }

    /// <summary>
    /// Tags the page being rendered, when it may be output-cached, with the tag that evicts this
    /// menu's cached data, so editing the menu evicts the pages showing it too.
    /// </summary>
    private void TagOutputCache(string tag)
        => _httpContextAccessor.HttpContext?.Features.Get<IOutputCacheFeature>()?.Context.Tags.Add(tag);

    private async Task<IReadOnlyList<NavMenuNode>> BuildAsync(Guid menuId, CancellationToken cancellationToken)
    {
        // The culture is read once and used for both the cache key and the factory state, so a
        // cached tree always matches its key. For a menu X in culture "fr", the key before site
        // scoping is "zenvavel:menu:X:fr".
        var culture = _cultureContext.CurrentCulture;
        // Tagging happens before the cache lookup, so a page is tagged on cache hits as well as
        // misses.
        TagOutputCache($"menu:{menuId}");

        // Passing this in the state tuple lets the factory be static while still calling the
        // instance method BuildTreeAsync.
        return await _cache.GetOrCreateAsync(
                SiteCacheKey.For(_siteContext, $"zenvavel:menu:{menuId}:{culture}"),
                (this, menuId, culture),
                static (state, ct) => state.Item1.BuildTreeAsync(state.menuId, state.culture, ct),
                options: CacheOptions,
                tags: [$"menu:{menuId}"],
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    private async ValueTask<IReadOnlyList<NavMenuNode>> BuildTreeAsync(Guid menuId, string culture, CancellationToken cancellationToken)
    {
        // Rows are ordered by Order, and ToLookup keeps that order within each parent, so siblings
        // render in Order sequence. Only a translation whose culture matches exactly is taken;
        // with none, Translation is null and there is no fallback to another culture.
        var rows = await _dbContext.Set<MenuItem>()
            .AsNoTracking()
            .Where(item => item.MenuId == menuId)
            .OrderBy(item => item.Order)
            .Select(item => new RawItem(
                item.Id,
                item.ParentId,
                item.SourceType,
                item.ObjectId,
                item.Target,
                item.CssClasses,
                item.Rel,
                item.Icon,
                item.IsMegaMenu,
                (int)item.MegaKind,
                item.MegaColumns,
                item.MegaBlockId,
                item.Translations
                    .Where(translation => translation.Culture == culture)
                    .Select(translation => new RawTranslation(translation.Label, translation.Url, translation.Title, translation.Description))
                    .FirstOrDefault()))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // An empty menu returns before any source provider is called.
        if (rows.Count == 0)
        {
            return Array.Empty<NavMenuNode>();
        }

        // All linked targets are resolved up front in batched calls, which lets the recursive
        // BuildLevel run without awaiting.
        var resolved = await ResolveTargetsAsync(rows, culture, cancellationToken).ConfigureAwait(false);
        // The null key holds the root items, and a key with no rows yields an empty sequence, so
        // leaves get empty Children. Items whose ParentId chain never reaches a root are never
        // visited.
        var byParent = rows.ToLookup(row => row.ParentId);

        IReadOnlyList<NavMenuNode> BuildLevel(Guid? parentId)
        {
            var nodes = new List<NavMenuNode>();
            foreach (var row in byParent[parentId])
            {
                string? label;
                string? url;

                // A custom item needs a non-blank translated label in the current culture or it is
                // skipped; its URL also comes from that translation.
                if (string.Equals(row.SourceType, "custom", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(row.Translation?.Label))
                    {
                        continue;
                    }

                    label = row.Translation.Label;
                    url = row.Translation.Url;
                }
                else
                {
                    // Other items need an ObjectId, a target resolved under their exact SourceType
                    // casing, and an available target. A translated label overrides the target's
                    // label, but the URL always comes from the target.
                    if (row.ObjectId is not { } objectId ||
                        !resolved.TryGetValue((row.SourceType, objectId), out var target) ||
                        !target.IsAvailable)
                    {
                        continue;
                    }

                    label = !string.IsNullOrWhiteSpace(row.Translation?.Label) ? row.Translation.Label : target.Label;
                    url = target.Url;
                }

                // Children are built before the node is added. When an item is skipped, its whole
                // subtree is skipped too, because BuildLevel is only called for rows that were
                // added.
                nodes.Add(new NavMenuNode
                {
                    Label = label!,
                    Url = url!,
                    Target = row.Target,
                    TitleAttribute = row.Translation?.Title,
                    Description = row.Translation?.Description,
                    CssClasses = row.CssClasses,
                    Rel = row.Rel,
                    Icon = row.Icon,
                    IsMegaMenu = row.IsMegaMenu,
                    MegaKind = (NavMegaKind)row.MegaKind,
                    MegaColumns = row.MegaColumns,
                    MegaBlockId = row.MegaBlockId,
                    Children = BuildLevel(row.Id),
                });
            }

            return nodes;
        }

        return BuildLevel(null);
    }

    private async Task<Dictionary<(string SourceType, Guid ObjectId), MenuLinkTarget>> ResolveTargetsAsync(IReadOnlyList<RawItem> rows, string culture, CancellationToken cancellationToken)
    {
        // Keys use the SourceType casing as stored on each row, which is how BuildLevel looks them
        // up.
        var map = new Dictionary<(string SourceType, Guid ObjectId), MenuLinkTarget>();

        // Source types are grouped case-insensitively, so "Page" and "page" share a single
        // provider call. The map holds an entry for each casing used by the group's rows.
        foreach (var group in rows.Where(row => row.ObjectId.HasValue && !string.Equals(row.SourceType, "custom", StringComparison.OrdinalIgnoreCase)).GroupBy(row => row.SourceType, StringComparer.OrdinalIgnoreCase))
        {
            // The provider is found by the group key, which is the casing of the group's first
            // row. Source types with no provider are skipped, so their items drop out of the tree.
            var provider = _sourceRegistry.Find(group.Key);
            if (provider is null)
            {
                continue;
            }

            // Ids are de-duplicated so each object is resolved once. For example, rows ("Page",
            // A), ("page", A) and ("page", B) lead to one call with [A, B]. The map then gets
            // entries (Page, A), (page, A), (Page, B) and (page, B).
            var ids = group.Select(row => row.ObjectId!.Value).Distinct().ToList();
            var targets = await provider.ResolveAsync(ids, culture, cancellationToken).ConfigureAwait(false);
            // Ids the provider does not return get no entry, so items linking to them are skipped
            // in BuildLevel.
            foreach (var (id, target) in targets)
            {
                foreach (var sourceType in group.Select(row => row.SourceType).Distinct())
                {
                    map[(sourceType, id)] = target;
                }
            }
        }

        return map;
    }

    private sealed record RawTranslation(string Label, string Url, string? Title, string? Description);

    /// <summary>
    /// MegaKind is carried as an int in this projection and cast back to NavMegaKind when the node
    /// is built.
    /// </summary>
    private sealed record RawItem(Guid Id, Guid? ParentId, string SourceType, Guid? ObjectId, string? Target, string? CssClasses, string? Rel, string? Icon, bool IsMegaMenu, int MegaKind, int MegaColumns, Guid? MegaBlockId, RawTranslation? Translation);
}
