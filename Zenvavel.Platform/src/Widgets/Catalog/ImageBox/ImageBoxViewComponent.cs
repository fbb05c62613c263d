/*
 * Renders the image box widget, registered under the key imageBox and marked cacheable.
 * InvokeAsync takes the first registered media provider, looks up the asset for MediaId when both
 * exist, and wraps the settings and the asset in ImageBoxWidgetViewModel.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.ImageBox;

[ViewComponent(Name = "image-box")]
[Widget("imageBox",
    DisplayName = "باکس تصویر",
    Category = "general",
    Icon = "ri-image-add-line",
    SettingsType = typeof(ImageBoxSettings),
    SettingsProcessorType = typeof(ImageBoxSettingsProcessor),
    IsCacheable = true)]
public sealed class ImageBoxViewComponent(IEnumerable<IWidgetMediaProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(ImageBoxSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var provider = providers.FirstOrDefault();
        // When there is no provider or no MediaId, the lookup is skipped and the view receives a
        // null asset.
        var asset = provider is not null && settings.MediaId is { } id
            ? await provider.FindAsync(id)
            : null;
        return View(new ImageBoxWidgetViewModel(settings, asset));
    }
}
