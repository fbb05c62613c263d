/*
 * Registers the icon list widget under the key iconList and marks it cacheable. Invoke hands the
 * bound settings to the default view unchanged, without calling ParseItems itself.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.IconList;

[ViewComponent(Name = "icon-list")]
[Widget("iconList",
    DisplayName = "فهرست آیکون\u200Cدار",
    Category = "general",
    Icon = "ri-list-check",
    SettingsType = typeof(IconListSettings),
    SettingsProcessorType = typeof(IconListSettingsProcessor),
    IsCacheable = true)]
public sealed class IconListViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(IconListSettings settings) => View(settings);
}
