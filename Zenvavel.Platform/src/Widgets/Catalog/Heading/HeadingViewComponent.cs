using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Heading;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Heading;

/// <summary>
/// ابزارک عنوان سفارشی.
/// تنظیمات به ViewComponent تزریق می‌شوند (<c>Invoke(HeadingSettings)</c>) و view به‌صورت
/// strongly-typed با مدل <see cref="HeadingSettings"/> رندر می‌شود؛ هیچ الگوی
/// <c>ViewBag.Widget</c>/<c>ViewBag.Config</c> استفاده نشده.
/// </summary>
[ViewComponent(Name = "heading")]
[Widget(
    type: "heading",
    DisplayName = "عنوان",
    Category = "basic",
    Icon = "ri-heading",
    SettingsType = typeof(HeadingSettings),
    SettingsProcessorType = typeof(HeadingSettingsProcessor),
    IsCacheable = true)]
public sealed class HeadingViewComponent : ViewComponent
{
    /// <summary>
    /// Settings arrive already bound and processed; the view receives them unchanged as its
    /// strongly typed model.
    /// </summary>
    public IViewComponentResult Invoke(HeadingSettings settings)
    {
        // The component does no lookups, so its output depends only on the settings, which fits
        // IsCacheable.
        return View(settings);
    }
}
