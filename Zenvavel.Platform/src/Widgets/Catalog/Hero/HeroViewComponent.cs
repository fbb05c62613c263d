/*
 * Renders the hero widget. The Widget attribute registers it under the key hero, together with its
 * settings and processor types, and marks it cacheable. InvokeAsync looks up the chosen image and
 * passes the settings and the asset to the view.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Hero;

[ViewComponent(Name = "hero")]
[Widget("hero",
    DisplayName = "هیرو",
    Category = "general",
    Icon = "ri-layout-top-line",
    SettingsType = typeof(HeroSettings),
    SettingsProcessorType = typeof(HeroSettingsProcessor),
    IsCacheable = true)]
public sealed class HeroViewComponent(IEnumerable<IWidgetMediaProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(HeroSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Only the first registered media provider is consulted, and any others are ignored.
        var provider = providers.FirstOrDefault();
        // When no provider is registered or MediaId is null, the lookup is skipped and Asset is
        // null.
        var asset = provider is not null && settings.MediaId is { } id
            ? await provider.FindAsync(id)
            : null;
        return View(new HeroWidgetViewModel(settings, asset));
    }
}
