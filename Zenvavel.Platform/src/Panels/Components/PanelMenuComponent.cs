/*
 * Builds the model for a panel's sidebar menu. InvokeAsync fetches the menu items visible for the
 * current request and looks up the panel's registered descriptor. It then picks a translated or
 * plain menu label and resolves the trail to the current page from the request path before
 * rendering the default view.
 */
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Localization;

using Zenvavel.Framework.Web.Panels;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Panels.Components;

/// <summary>
/// Model for a panel's sidebar menu: its label, visible items and the trail to the current page.
/// </summary>
public sealed record PanelMenuViewModel(
    string PanelId,
    string MenuLabel,
    IReadOnlyList<PanelMenuItem> Items,
    PanelMenuTrail Trail);

/// <summary>
/// Model for a nested list of menu items, with its depth and the trail resolved for the whole menu.
/// </summary>
public sealed record PanelMenuBranchViewModel(
    string PanelId,
    IReadOnlyList<PanelMenuItem> Items,
    int Depth,
    PanelMenuTrail Trail);

public sealed class PanelMenuViewComponent : ViewComponent
{
    private readonly IPanelMenuService _menus;
    private readonly IPanelRegistry _panels;
    private readonly ITranslator _translator;

    public PanelMenuViewComponent(IPanelMenuService menus, IPanelRegistry panels, ITranslator translator)
    {
        _menus = menus;
        _panels = panels;
        _translator = translator;
    }

    public async Task<IViewComponentResult> InvokeAsync(string panelId)
    {
        var items = await _menus.GetVisibleItemsAsync(panelId, HttpContext.RequestAborted);
        // Items are fetched before this lookup, so an unregistered panel still triggers a menu
        // service call and then fails with InvalidOperationException rather than rendering an
        // empty menu.
        var descriptor = _panels.Find(panelId) ?? throw new InvalidOperationException(
            $"Panel '{panelId}' is not registered.");
        var menuLabel = descriptor.IsCultureAware
            ? _translator[$"panel.{descriptor.Id}.menu_label", descriptor.MenuLabel]
            : descriptor.MenuLabel;
        var trail = PanelMenuTrail.Resolve(items, HttpContext.Request.Path.Value);
        return View(new PanelMenuViewModel(descriptor.Id, menuLabel, items, trail));
    }
}
