/*
 * Renders a navigation menu as a view component. It picks one lookup on the injected renderer, by
 * location, then menu id, then system name. The resulting nodes go to the view along with the
 * caller's CSS class and depth limit.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Navigation;

namespace Zenvavel.Platform.Features.Menus.Components;

public sealed class MenuViewComponent : ViewComponent
{
    private readonly INavMenuRenderer renderer;

    public MenuViewComponent(INavMenuRenderer renderer)
    {
        this.renderer = renderer;
    }

    public async Task<IViewComponentResult> InvokeAsync(string? systemName = null, Guid? menuId = null,
        string? location = null, string? cssClass = null, int maxDepth = 0)
    {
        IReadOnlyList<NavMenuNode> nodes;
        // Location wins over menuId, and menuId wins over systemName. When none is given, the
        // system-name lookup runs with an empty string.
        if (!string.IsNullOrWhiteSpace(location))
        {
            nodes = await renderer.GetByLocationAsync(location, CancellationToken.None);
        }
        else if (menuId is { } id)
        {
            nodes = await renderer.GetByIdAsync(id, CancellationToken.None);
        }
        else
        {
            nodes = await renderer.GetBySystemNameAsync(systemName ?? string.Empty, CancellationToken.None);
        }

        return View(new NavMenuRenderModel(nodes, cssClass, maxDepth));
    }
}

/// <summary>The menu to render plus the styling hooks available to generic markup.</summary>
public sealed record NavMenuRenderModel(IReadOnlyList<NavMenuNode> Nodes, string? CssClass, int MaxDepth);

public sealed record NavMenuItemsModel(IReadOnlyList<NavMenuNode> Nodes, int Depth, int MaxDepth);
