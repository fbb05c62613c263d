using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Panels.Components;

/// <summary>
/// Renders one branch of the panel sidebar. The initial render and every XHR refresh both go
/// through this component, so a refresh replaces exactly what the initial render produced
/// (spec.md §8.2).
/// </summary>
public sealed class PanelMenuBranchViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(PanelMenuBranchViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The view receives the model unchanged; a refresh passes the same model shape, so its
        // output equals the initial render.
        return View(model);
    }
}
