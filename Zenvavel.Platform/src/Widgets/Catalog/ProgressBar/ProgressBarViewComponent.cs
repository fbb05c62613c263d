/*
 * Registers the progress bar as a cacheable widget whose view component hands its settings to the
 * view unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.ProgressBar;

/// <summary>
/// Renders the "progressBar" widget straight from its settings.
/// </summary>
[ViewComponent(Name = "progress-bar")]
[Widget(
    "progressBar",
    DisplayName = "نوار پیشرفت",
    Category = "general",
    Icon = "ri-bar-chart-horizontal-line",
    SettingsType = typeof(ProgressBarSettings),
    IsCacheable = true)]
public sealed class ProgressBarViewComponent : ViewComponent
{
    /// <summary>
    /// There is no null check or processing step, so the settings object itself is the view model.
    /// </summary>
    public IViewComponentResult Invoke(ProgressBarSettings settings) => View(settings);
}
