/*
 * Registers the rating widget as cacheable and passes its settings unchanged to the default view.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Rating;

/// <summary>
/// Renders a star rating.
/// </summary>
[ViewComponent(Name = "rating")]
[Widget(
    "rating",
    DisplayName = "امتیاز",
    Category = "general",
    Icon = "ri-star-half-line",
    SettingsType = typeof(RatingSettings),
    IsCacheable = true)]
public sealed class RatingViewComponent : ViewComponent
{
    /// <summary>
    /// View(settings) renders the Default view with the settings as its model.
    /// </summary>
    public IViewComponentResult Invoke(RatingSettings settings) => View(settings);
}
