using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Button;

/// <summary>
///     نمای دکمه. تنظیمات را به‌طور مستقیم به نما می‌دهد؛ مدل سنگین لازم نیست.
/// </summary>
[ViewComponent(Name = "button")]
[Widget("button", DisplayName = "دکمه", Category = "basic", Icon = "ri-cursor-line",
    SettingsType = typeof(ButtonSettings), SettingsProcessorType = typeof(ButtonSettingsProcessor),
    IsCacheable = true)]
public sealed class ButtonViewComponent : ViewComponent
{
    /// <summary>
    /// No lookup is needed, so this stays synchronous and passes the settings straight to the view
    /// as its model.
    /// </summary>
    public IViewComponentResult Invoke(ButtonSettings settings) => View(settings);
}
