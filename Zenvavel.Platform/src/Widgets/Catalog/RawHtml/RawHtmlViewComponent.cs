using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.RawHtml;

/// <summary>
/// Renders the HTML widget's administrable HTML. The widget is gated to
/// <c>admin.page_builder.raw_html</c> holders (see
/// <see cref="WidgetAttribute.RequiredPermission"/>).
/// </summary>
[ViewComponent(Name = "raw-html")]
[Widget(
    "rawHtml",
    DisplayName = "HTML",
    Category = "advanced",
    Icon = "ri-code-s-slash-line",
    SettingsType = typeof(RawHtmlSettings),
    RequiredPermission = "admin.page_builder.raw_html",
    IsCacheable = true)]
public sealed class RawHtmlViewComponent : ViewComponent
{
    /// <summary>
    /// The Html is passed through as stored; placing the widget requires
    /// admin.page_builder.raw_html, and its output is cached like the rest.
    /// </summary>
    public IViewComponentResult Invoke(RawHtmlSettings settings) => View(settings);
}
