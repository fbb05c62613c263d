/*
 * Registers the SoundCloud embed as a cacheable widget in the media category and renders its
 * settings, unprocessed, through the default view.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.SoundCloud;

[ViewComponent(Name = "soundcloud")]
[Widget(
    "soundCloud",
    DisplayName = "ساندکلاد",
    Category = "media",
    Icon = "ri-music-2-line",
    SettingsType = typeof(SoundCloudSettings),
    IsCacheable = true)]
public sealed class SoundCloudViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(SoundCloudSettings settings) => View(settings);
}
