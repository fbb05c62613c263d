/*
 * Registers the language switcher widget as not cacheable and renders its settings directly in the
 * default view, with no lookups of its own.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.LanguageSwitcher;

[Widget(
    "languageSwitcher",
    DisplayName = "انتخاب زبان",
    Category = "site",
    Icon = "ri-translate-2",
    SettingsType = typeof(LanguageSwitcherSettings),
    IsCacheable = false)]
[ViewComponent(Name = "language-switcher-widget")]
public sealed class LanguageSwitcherWidgetViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(LanguageSwitcherSettings settings)
        => View(settings);
}
