/*
 * Registers the menu widget as cacheable with MenuSettings and MenuWidgetSettingsProcessor; Invoke
 * passes the settings unchanged to the default view.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Menu;

[Widget(
    "menu",
    DisplayName = "منو",
    Category = "site",
    Icon = "ri-menu-line",
    SettingsType = typeof(MenuSettings),
    SettingsProcessorType = typeof(MenuWidgetSettingsProcessor),
    IsCacheable = true)]
[ViewComponent(Name = "menu-widget")]
public sealed class MenuWidgetViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(MenuSettings settings)
        => View(settings);
}
