/*
 * Registers the menu anchor widget as cacheable and renders its MenuAnchorSettings directly in the
 * default view.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.MenuAnchor;

[Widget(
    "menuAnchor",
    DisplayName = "لنگر منو",
    Category = "advanced",
    Icon = "ri-anchor-line",
    SettingsType = typeof(MenuAnchorSettings),
    IsCacheable = true)]
[ViewComponent(Name = "menu-anchor")]
public sealed class MenuAnchorViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(MenuAnchorSettings settings)
        => View(settings);
}
