/*
 * Builds the visible menu for one panel. It looks up the panel and, when the panel allows it, the
 * active theme and its parent. It fetches the raw item tree from the menu registry and prunes it
 * recursively by owning plugin, permission and whether each item leads anywhere. If the panel is
 * culture-aware, labels and URLs are then localized. The filter pipeline gets the last word. A
 * permission cache is created per call and shared by the whole recursion, so each distinct
 * permission is checked at most once per menu request.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Extensibility;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Localization;

namespace Zenvavel.Framework.Web.Panels;

/// <summary>Filters panel menus by permission, enabled plugin, and theme context.</summary>
internal sealed class PanelMenuService : IPanelMenuService
{
    /// <summary>Gets the stable key prefix used for customizable panel menu labels.</summary>
    public const string LabelKeyPrefix = "panel.menu.";

    private readonly IPanelRegistry _panels;
    private readonly IPanelMenuRegistry _menus;
    private readonly IPermissionChecker _permissionChecker;
    private readonly IThemeContext _themeContext;
    private readonly IFilterPipeline _filters;
    private readonly ISitePluginGate _pluginGate;
    private readonly ITranslator _translator;
    private readonly IServiceProvider _services;

    public PanelMenuService(
        IPanelRegistry panels,
        IPanelMenuRegistry menus,
        IPermissionChecker permissionChecker,
        IThemeContext themeContext,
        IFilterPipeline filters,
        ISitePluginGate pluginGate,
        ITranslator translator,
        IServiceProvider services)
    {
        _panels = panels;
        _menus = menus;
        _permissionChecker = permissionChecker;
        _themeContext = themeContext;
        _filters = filters;
        _pluginGate = pluginGate;
        _translator = translator;
        _services = services;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PanelMenuItem>> GetVisibleItemsAsync(
        string panelId,
        CancellationToken cancellationToken = default)
    {
        // Find gives null for blank or unknown ids, so an unregistered id is a caller error here
        // rather than an empty menu.
        var panel = _panels.Find(panelId)
            ?? throw new InvalidOperationException($"Panel '{panelId}' is not registered.");

        // Panels that refuse theme contributions pass an empty chain, so the menu registry is
        // given no theme names.
        var themeChain = panel.AllowThemeMenuContributions
            ? GetThemeChain()
            : [];

        var rawItems = _menus.GetItems(panel.Id, themeChain);
        // Ordinal comparison means permission names differing only in case are checked and cached
        // separately.
        var permissionResults = new Dictionary<string, bool>(StringComparer.Ordinal);
        var visibleItems = await FilterAsync(rawItems, permissionResults, cancellationToken)
            .ConfigureAwait(false);

        // Localizing after filtering means only items that survived pruning are translated.
        if (panel.IsCultureAware)
        {
            visibleItems = Localize(visibleItems);
        }

        // The pipeline receives the already pruned and localized list along with the panel id, and
        // its result is returned as is.
        return await _filters
            .ApplyValueAsync(new PanelMenuFilter(visibleItems, panel.Id), cancellationToken)
            .ConfigureAwait(false);
    }

    private IReadOnlyList<PanelMenuItem> Localize(IReadOnlyList<PanelMenuItem> items)
    {
        // GetService yields null when no ICultureContext is registered, and that null is passed on
        // to ToCurrentCulture.
        var culture = _services.GetService<ICultureContext>();
        var localized = new List<PanelMenuItem>(items.Count);

        foreach (var item in items)
        {
            // For an item with Id "users" the label key is "panel.menu.users", and the current
            // DisplayName serves as the fallback text; children are localized recursively, while
            // empty child lists are reused untouched.
            localized.Add(item with
            {
                DisplayName = _translator[LabelKeyPrefix + item.Id, item.DisplayName],
                Url = item.Url is null
                    ? null
                    : ContentCulturePaths.ToCurrentCulture(item.Url, culture),
                Children = item.Children.Count == 0 ? item.Children : Localize(item.Children)
            });
        }

        return localized.AsReadOnly();
    }

    /// <summary>
    /// Builds the ordered theme lookup chain - the active theme first, then its
    /// parent - without enumerating every registered theme.
    /// </summary>
    private IReadOnlyList<string> GetThemeChain()
    {
        // The active theme name always comes first; the parent is appended only when it is
        // non-empty, so the chain has one or two entries.
        var chain = new List<string>(capacity: 2) { _themeContext.ActiveThemeName };
        var parent = _themeContext.ActiveTheme?.Parent;
        if (!string.IsNullOrEmpty(parent))
        {
            chain.Add(parent);
        }

        return chain;
    }

    private async Task<IReadOnlyList<PanelMenuItem>> FilterAsync(
        IReadOnlyList<PanelMenuItem> items,
        Dictionary<string, bool> permissionResults,
        CancellationToken cancellationToken)
    {
        var result = new List<PanelMenuItem>(items.Count);
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A disabled owning plugin removes the item and its whole subtree before any child or
            // permission is evaluated.
            if (item.OwnerPluginId is not null && !_pluginGate.IsEnabled(item.OwnerPluginId))
            {
                continue;
            }

            // Children are pruned first, because a group's own visibility depends on whether any
            // child survives.
            var children = item.Children.Count == 0
                ? []
                : await FilterAsync(item.Children, permissionResults, cancellationToken)
                    .ConfigureAwait(false);

            var allowed = await IsAllowedAsync(item.RequiredPermission, permissionResults, cancellationToken)
                .ConfigureAwait(false);
            var activatable = item.Url is not null || item.Actions.Count > 0;

            // A leaf needs its own destination; a group needs a visible child or its own destination.
            if (item.Children.Count == 0 ? allowed && activatable : children.Count > 0 || (allowed && activatable))
            {
                // The stored copy carries the pruned children, not the originals; a URL-less group
                // whose children all fail is dropped, while a group with one surviving child stays
                // even if its own permission is denied.
                result.Add(item with { Children = children });
            }
        }

        return result.AsReadOnly();
    }

    private async Task<bool> IsAllowedAsync(
        string? permission,
        Dictionary<string, bool> results,
        CancellationToken cancellationToken)
    {
        // A null permission means unrestricted, and it is never cached.
        if (permission is null)
        {
            return true;
        }

        if (results.TryGetValue(permission, out var cached))
        {
            return cached;
        }

        var granted = await _permissionChecker
            .IsGrantedAsync(permission, cancellationToken)
            .ConfigureAwait(false);
        // Denials are cached as well as grants, so a denied permission is not re-queried for later
        // items.
        results[permission] = granted;
        return granted;
    }
}
