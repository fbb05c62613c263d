/*
 * Serves the member panel dashboard at /my, or under a content-culture prefix, to users holding
 * my.dashboard.access, and renders one card per leaf of the panel's visible menu.
 */
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Localization;

using Zenvavel.Framework.Web.Localization;
using Zenvavel.Framework.Web.Panels;
using Zenvavel.Framework.Web.Security.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Panels.Controllers;

[Area("My")]
[Route("my")]
[Route("{culture:contentCulture}/my")]
[RequirePermission("my.dashboard.access")]
public sealed class DashboardController : Controller
{
    private readonly IPanelMenuService _menus;
    private readonly ICultureContext _cultures;

    public DashboardController(IPanelMenuService menus, ICultureContext cultures)
    {
        _menus = menus;
        _cultures = cultures;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        var leaves = await _menus.GetVisibleItemsAsync("my", HttpContext.RequestAborted);
        var cards = new List<PanelMenuItem>();
        CollectLeaves(leaves, cards);
        return View(cards);
    }

    /// <summary>
    /// Walks depth-first and keeps menu order: a parent with children is never added itself, only
    /// its descendants, and leaves without a URL are skipped. The leaf pointing at the dashboard
    /// itself is dropped after any known culture prefix is stripped, so a culture-prefixed
    /// dashboard URL also compares as /my and gets no card.
    /// </summary>
    private void CollectLeaves(IReadOnlyList<PanelMenuItem> items, List<PanelMenuItem> sink)
    {
        foreach (var item in items)
        {
            if (item.Children.Count > 0)
            {
                CollectLeaves(item.Children, sink);
            }
            else if (!string.IsNullOrEmpty(item.Url)
                     && ContentCulturePaths.StripCulturePrefix(item.Url!, _cultures) != "/my")
            {
                sink.Add(item);
            }
        }
    }
}
