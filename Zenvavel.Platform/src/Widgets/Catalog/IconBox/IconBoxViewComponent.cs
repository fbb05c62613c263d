/*
 * Registers the icon box widget under the key iconBox, which differs from the view component name
 * icon-box. Invoke passes the settings straight to the default view without changing them.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.IconBox;

[ViewComponent(Name = "icon-box")]
[Widget("iconBox",
    DisplayName = "باکس آیکون",
    Category = "general",
    Icon = "ri-checkbox-multiple-blank-line",
    SettingsType = typeof(IconBoxSettings),
    SettingsProcessorType = typeof(IconBoxSettingsProcessor),
    IsCacheable = true)]
public sealed class IconBoxViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(IconBoxSettings settings) => View(settings);
}
