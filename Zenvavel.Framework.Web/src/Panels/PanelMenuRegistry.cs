/*
 * Builds validated menu trees for each registered panel from global menu providers, legacy admin
 * menu providers and theme contributions, and returns the composed menu for a panel. The
 * constructor normalizes every contributed item once and groups it by panel into frozen lookups:
 * one for global items and one per theme. GetItems resolves the panel, cleans the requested theme
 * list and caches one composed tree per panel and theme list. Compose places theme items ahead of
 * global ones, merges siblings that share an id, and rechecks that ids are unique across the whole
 * tree.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Plugins;

namespace Zenvavel.Framework.Web.Panels;

internal sealed class PanelMenuRegistry : IPanelMenuRegistry
{
    private readonly IPanelRegistry _panels;
    /// <summary>
    /// Keyed case-insensitively by canonical panel id. Each value is a tree that has already been
    /// merged and checked for duplicate ids.
    /// </summary>
    private readonly FrozenDictionary<string, IReadOnlyList<PanelMenuItem>> _globalByPanel;
    /// <summary>
    /// Maps a theme id to that theme's per-panel trees, built the same way as the global lookup.
    /// </summary>
    private readonly FrozenDictionary<string, FrozenDictionary<string, IReadOnlyList<PanelMenuItem>>> _themeByName;
    /// <summary>
    /// Cache of composed menus, keyed by panel id plus the ordered theme list. The comparer ignores
    /// case, so "Dark" and "dark" share an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<PanelMenuItem>> _composed =
        new(StringComparer.OrdinalIgnoreCase);

    public PanelMenuRegistry(
        IEnumerable<IPanelMenuProvider> providers,
        IEnumerable<IAdminMenuProvider> legacyProviders,
        IPanelRegistry panels,
        IThemeRegistry themes)
    {
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(legacyProviders);
        ArgumentNullException.ThrowIfNull(panels);
        ArgumentNullException.ThrowIfNull(themes);
        _panels = panels;

        // Dependency injection chooses the order in which providers are executed. It is intentionally
        // not part of IPanelMenuProvider: menu items themselves declare explicit sibling ordering.
        IEnumerable<PanelMenuItem> globalItems = providers.SelectMany(provider => provider.GetMenuItems()
            .Select(item => Owned(item, provider.GetType())))
            .Concat(legacyProviders.SelectMany(provider => provider.GetMenuItems()
                .Select(ToPanelItem)
                .Select(item => Owned(item, provider.GetType()))));

        // Construction fails here if any provider or theme contributes an invalid item, so bad
        // menus surface at startup rather than on the first request.
        _globalByPanel = GroupByPanel(globalItems, "global menu providers");
        _themeByName = themes.All.ToFrozenDictionary(
            theme => theme.Id,
            theme => GroupByPanel(theme.PanelMenus, $"theme '{theme.Id}'"),
            StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<PanelMenuItem> GetItems(
        string panelId,
        IReadOnlyList<string>? themeNames = null)
    {
        // Unknown panel ids throw instead of returning an empty menu.
        PanelDescriptor panel = _panels.Find(panelId)
            ?? throw new InvalidOperationException($"Panel '{panelId}' is not registered.");

        // When the panel does not allow theme contributions, any requested themes are ignored and
        // only global items are returned.
        IReadOnlyList<string> rawThemes = panel.AllowThemeMenuContributions
            ? themeNames ?? []
            : [];
        // Blank names are dropped and duplicates are removed without regard to case, keeping
        // first-seen order: ["Dark", " ", "dark", "Blue"] becomes ["Dark", "Blue"].
        string[] normalizedThemes = rawThemes
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        string cacheKey = panel.Id + '\u001f' + string.Join('\u001f', normalizedThemes);
        // Under concurrency the factory may run more than once for a key, but only one result is
        // stored and returned.
        return _composed.GetOrAdd(cacheKey,
            _ => Compose(panel.Id, normalizedThemes));
    }

    private IReadOnlyList<PanelMenuItem> Compose(string panelId, IReadOnlyList<string> themeNames)
    {
        List<PanelMenuItem> contributions = new();
        // Theme names with no registered theme, or with no items for this panel, are skipped
        // silently. Theme items come before global ones, so a theme's item is "first" in Merge and
        // supplies the fields that Merge does not combine.
        foreach (string themeName in themeNames)
        {
            if (_themeByName.TryGetValue(themeName, out FrozenDictionary<string, IReadOnlyList<PanelMenuItem>>? byPanel)
                && byPanel.TryGetValue(panelId, out IReadOnlyList<PanelMenuItem>? themeItems))
            {
                contributions.AddRange(themeItems);
            }
        }

        if (_globalByPanel.TryGetValue(panelId, out IReadOnlyList<PanelMenuItem>? globalItems))
        {
            contributions.AddRange(globalItems);
        }

        IReadOnlyList<PanelMenuItem> merged = Merge(contributions);
        // This check is needed again because merging theme and global trees can place the same id
        // under two different parents.
        EnsureUniqueItemIds(merged, panelId, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        return merged;
    }

    private FrozenDictionary<string, IReadOnlyList<PanelMenuItem>> GroupByPanel(
        IEnumerable<PanelMenuItem> items,
        string source)
    {
        // Each root gets a fresh reference-equality ancestor set, so only an item reachable from
        // itself counts as a cycle.
        List<PanelMenuItem> normalized = items
            .Select(item => Normalize(item, null, source,
                new HashSet<PanelMenuItem>(ReferenceEqualityComparer.Instance)))
            .ToList();

        // Grouping uses the canonical PanelId that Normalize wrote back, not the value the
        // contributor supplied.
        return normalized
            .GroupBy(item => item.PanelId, StringComparer.OrdinalIgnoreCase)
            .ToFrozenDictionary(
                group => group.Key,
                group => BuildPanelTree(group.Key, group),
                StringComparer.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<PanelMenuItem> BuildPanelTree(
        string panelId,
        IEnumerable<PanelMenuItem> items)
    {
        IReadOnlyList<PanelMenuItem> tree = Merge(items);
        EnsureUniqueItemIds(tree, panelId, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        return tree;
    }

    private PanelMenuItem Normalize(
        PanelMenuItem item,
        string? inheritedPanelId,
        string source,
        HashSet<PanelMenuItem> ancestors)
    {
        ArgumentNullException.ThrowIfNull(item);

        // The set holds only the items on the current path from the root.
        if (!ancestors.Add(item))
        {
            throw new InvalidOperationException(
                $"Menu item '{item.Id}' from {source} creates a cycle in the menu tree.");
        }

        // The length limit of 160 applies to the untrimmed id.
        if (string.IsNullOrWhiteSpace(item.Id) || item.Id.Length > 160)
        {
            throw new InvalidOperationException(
                $"A menu item from {source} has an invalid id.");
        }

        if (string.IsNullOrWhiteSpace(item.DisplayName))
        {
            throw new InvalidOperationException(
                $"Menu item '{item.Id}' from {source} has no display name.");
        }

        string? rawPanelId = string.IsNullOrWhiteSpace(item.PanelId) ? null : item.PanelId.Trim();
        // A root with no PanelId defaults to "admin", and children inherit their parent's panel.
        // For example, a root with none and a child with "Admin" both resolve to "admin" without
        // error.
        string effectivePanelId = rawPanelId ?? inheritedPanelId ?? "admin";
        if (inheritedPanelId is not null && rawPanelId is not null
            && !string.Equals(rawPanelId, inheritedPanelId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Menu item '{item.Id}' changes panel inside a subtree. Set PanelId only on the root and contribute a separate root when targeting another panel.");
        }

        PanelDescriptor panel = _panels.Find(effectivePanelId)
            ?? throw new InvalidOperationException(
                $"Menu item '{item.Id}' from {source} targets unregistered panel '{effectivePanelId}'.");
        // Replaces the requested id with the registered panel's own Id, so the lookups and cache
        // keys use one spelling.
        effectivePanelId = panel.Id;

        // The URL is checked as given, before trimming, so a URL with a leading space counts as
        // non-local.
        if (!string.IsNullOrEmpty(item.Url) && !IsLocalUrl(item.Url))
        {
            throw new InvalidOperationException(
                $"Menu item '{item.Id}' from {source} must use a local URL.");
        }

        // Only linked items must declare a permission. Items without a URL, such as group headers,
        // may omit it.
        if (!string.IsNullOrWhiteSpace(item.Url)
            && string.IsNullOrWhiteSpace(item.RequiredPermission))
        {
            throw new InvalidOperationException(
                $"Linked menu item '{item.Id}' from {source} must declare RequiredPermission. "
                + "The destination controller or action must require the same permission.");
        }

        // Actions are validated here but are not trimmed.
        foreach (PanelMenuAction action in item.Actions)
        {
            if (string.IsNullOrWhiteSpace(action.Id) || string.IsNullOrWhiteSpace(action.DisplayName))
            {
                throw new InvalidOperationException(
                    $"Menu item '{item.Id}' from {source} declares an action with no id or display name.");
            }
            if (string.IsNullOrWhiteSpace(action.RequiredPermission))
            {
                throw new InvalidOperationException(
                    $"Action '{action.Id}' on menu item '{item.Id}' from {source} must declare a "
                    + "required permission.");
            }
        }

        // Children receive this item's effective panel id, so a subtree cannot switch panels.
        var children = item.Children
            .Select(child => Normalize(child, effectivePanelId, source, ancestors))
            .ToList()
            .AsReadOnly();

        // The item is removed after its children are processed, so the same instance may appear in
        // a sibling branch without being reported as a cycle.
        ancestors.Remove(item);
        return item with
        {
            Id = item.Id.Trim(),
            DisplayName = item.DisplayName.Trim(),
            PanelId = effectivePanelId,
            Url = NullIfWhiteSpace(item.Url),
            Icon = NullIfWhiteSpace(item.Icon),
            RequiredPermission = NullIfWhiteSpace(item.RequiredPermission),
            Children = children
        };
    }

    /// <summary>
    /// Siblings are grouped by id without regard to case, combined into one item and sorted by
    /// Order, then by Id using ordinal comparison. Children are merged recursively, level by level.
    /// </summary>
    private static IReadOnlyList<PanelMenuItem> Merge(IEnumerable<PanelMenuItem> items)
    {
        return items
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                PanelMenuItem first = group.First();
                // URLs must agree ignoring case and permissions must agree exactly, with blank
                // values ignored. The lowest Order wins. The owner is kept only when every
                // contributor has the same one; a null owner next to "A" counts as two owners and
                // gives null. Items with order 10 and 5 merge to order 5.
                return first with
                {
                    DisplayName = FirstNonEmpty(group.Select(item => item.DisplayName)) ?? first.DisplayName,
                    Url = SingleValueOrThrow(group.Key, "URL", group.Select(item => item.Url), StringComparer.OrdinalIgnoreCase),
                    Icon = FirstNonEmpty(group.Select(item => item.Icon)),
                    RequiredPermission = SingleValueOrThrow(
                        group.Key, "required permission",
                        group.Select(item => item.RequiredPermission), StringComparer.Ordinal),
                    Order = group.Min(item => item.Order),
                    Actions = MergeActions(group.Key, group.SelectMany(item => item.Actions)),
                    Children = Merge(group.SelectMany(item => item.Children)),
                    OwnerPluginId = group.Select(item => item.OwnerPluginId)
                        .Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
                        ? first.OwnerPluginId : null
                };
            })
            .OrderBy(item => item.Order)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Keeps actions in first-seen order. Action ids are compared case-sensitively, unlike item
    /// ids. A repeated action id is dropped when its permission matches and throws when it differs.
    /// </summary>
    private static IReadOnlyList<PanelMenuAction> MergeActions(
        string itemId, IEnumerable<PanelMenuAction> actions)
    {
        List<PanelMenuAction> output = [];
        Dictionary<string, PanelMenuAction> byId = new(StringComparer.Ordinal);
        foreach (PanelMenuAction action in actions)
        {
            if (!byId.TryAdd(action.Id, action))
            {
                if (!string.Equals(byId[action.Id].RequiredPermission,
                    action.RequiredPermission, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"Menu item '{itemId}' has conflicting permissions for action '{action.Id}'.");
                }
                continue;
            }
            output.Add(action);
        }
        return output.AsReadOnly();
    }

    /// <summary>
    /// If the contributor type maps to a plugin id, the whole subtree is stamped with it. Otherwise
    /// the item keeps whatever OwnerPluginId it already carries.
    /// </summary>
    private static PanelMenuItem Owned(PanelMenuItem item, Type contributor)
    {
        string? ownerId = PluginOwnership.PluginIdOf(contributor);
        return ownerId is null ? item : WithOwner(item, ownerId);
    }

    /// <summary>
    /// Recursion overrides any owner already set on descendants.
    /// </summary>
    private static PanelMenuItem WithOwner(PanelMenuItem item, string owner) => item with
    {
        OwnerPluginId = owner,
        Children = item.Children.Select(child => WithOwner(child, owner)).ToList().AsReadOnly()
    };

    /// <summary>
    /// Copies only the listed fields and converts children recursively.
    /// </summary>
    private static PanelMenuItem ToPanelItem(AdminMenuItem item) => new()
    {
        Id = item.Id,
        DisplayName = item.DisplayName,
        PanelId = item.PanelId,
        Url = item.Url,
        Icon = item.Icon,
        Order = item.Order,
        RequiredPermission = item.RequiredPermission,
        Children = item.Children.Select(ToPanelItem).ToList().AsReadOnly()
    };

    /// <summary>
    /// Accepts only rooted paths such as "/admin/users". It rejects "//host/x" and "/\host" forms,
    /// which can resolve to another host, and rejects CR or LF characters.
    /// </summary>
    private static bool IsLocalUrl(string url) =>
        url.StartsWith('/')
        && !url.StartsWith("//", StringComparison.Ordinal)
        && !url.StartsWith("/\\", StringComparison.Ordinal)
        && !url.Contains('\r') && !url.Contains('\n');

    private static string? FirstNonEmpty(IEnumerable<string?> values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Blank values are ignored before deduplication. For example, "/a", null and "/A" compared
    /// ignoring case leave one value, "/a"; two different values throw.
    /// </summary>
    private static string? SingleValueOrThrow(
        string itemId, string fieldName, IEnumerable<string?> values, StringComparer comparer)
    {
        List<string?> distinct = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(comparer)
            .ToList();
        return distinct.Count switch
        {
            0 => null,
            1 => distinct[0],
            _ => throw new InvalidOperationException(
                $"Menu item '{itemId}' has conflicting {fieldName} values.")
        };
    }

    /// <summary>
    /// The seen set is shared across the whole recursion, so ids must be unique across the entire
    /// tree, ignoring case, and not just among siblings.
    /// </summary>
    private static void EnsureUniqueItemIds(
        IReadOnlyList<PanelMenuItem> items,
        string panelId,
        HashSet<string> seen)
    {
        foreach (PanelMenuItem item in items)
        {
            if (!seen.Add(item.Id))
            {
                throw new InvalidOperationException(
                    $"Menu item id '{item.Id}' occurs in more than one branch of panel '{panelId}'.");
            }
            EnsureUniqueItemIds(item.Children, panelId, seen);
        }
    }

    /// <summary>
    /// Also trims non-blank values, so Normalize stores cleaned strings.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
