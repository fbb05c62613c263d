/*
 * Registers the social icons widget as cacheable, naming a settings processor type, and passes its
 * settings unchanged to the default view. The component name social-icons differs from the widget
 * key socialIcons.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.SocialIcons;

/// <summary>
/// Renders the selected social icons.
/// </summary>
[ViewComponent(Name = "social-icons")]
[Widget(
    "socialIcons",
    DisplayName = "شبکه‌های اجتماعی",
    Category = "site",
    Icon = "ri-share-line",
    SettingsType = typeof(SocialIconsSettings),
    SettingsProcessorType = typeof(Features.Widgets.Services.SocialIconsSettingsProcessor),
    IsCacheable = true)]
public sealed class SocialIconsViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(SocialIconsSettings settings) => View(settings);
}
