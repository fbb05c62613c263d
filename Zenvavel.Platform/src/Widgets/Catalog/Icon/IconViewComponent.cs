/*
 * Registers the icon widget under the key icon in the basic category and marks it cacheable.
 * Invoke passes the bound IconSettings unchanged to the default view.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Icon;

[ViewComponent(Name = "icon")]
[Widget("icon",
    DisplayName = "آیکون",
    Category = "basic",
    Icon = "ri-star-line",
    SettingsType = typeof(IconSettings),
    SettingsProcessorType = typeof(IconSettingsProcessor),
    IsCacheable = true)]
public sealed class IconViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(IconSettings settings) => View(settings);
}
