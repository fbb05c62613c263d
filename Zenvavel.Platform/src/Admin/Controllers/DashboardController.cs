/*
 * Serves the admin dashboard at /admin: it loads the items GetVisibleItemsAsync returns for the
 * "admin" panel, flattens them into a list of leaf entries and renders that list as quick-access
 * cards. The recursive walk keeps only childless items with a non-empty Url other than "/admin".
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Panels;
using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.Admin.Controllers;

/// <summary>The default admin dashboard: quick-access cards built from the panel menu.</summary>
[Area("Admin")]
[Route("admin")]
[RequirePermission("admin.dashboard.access")]
[Guide("admin.dashboard")]
public sealed class DashboardController : Controller
{
    private readonly IPanelMenuService menus;

    public DashboardController(IPanelMenuService menus) => this.menus = menus;

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        // RequestAborted lets the lookup stop when the client disconnects.
        var menu = await menus.GetVisibleItemsAsync("admin", HttpContext.RequestAborted);

        // Flatten the leaf destinations (skip group headers and the dashboard itself).
        var leaves = new List<PanelMenuItem>();
        CollectLeaves(menu, leaves);

        return View(leaves);
    }

    private static void CollectLeaves(IReadOnlyList<PanelMenuItem> items, List<PanelMenuItem> sink)
    {
        foreach (var item in items)
        {
            // A parent is never added itself, even when it has a Url; only its descendants can be.
            if (item.Children.Count > 0)
            {
                CollectLeaves(item.Children, sink);
            }
            else if (!string.IsNullOrEmpty(item.Url) && item.Url != "/admin")
            {
                sink.Add(item);
            }
        }
    }
}
