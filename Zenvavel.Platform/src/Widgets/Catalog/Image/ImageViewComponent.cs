/*
 * Renders the image widget by looking up the selected media asset and passing it, with the
 * settings, to the default view as an ImageWidgetViewModel. The Widget attribute registers it as
 * cacheable under the key image.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Image;

public sealed record ImageWidgetViewModel(ImageSettings Settings, WidgetMediaAsset? Asset);

[Widget(
    "image",
    DisplayName = "تصویر",
    Category = "basic",
    Icon = "ri-image-line",
    SettingsType = typeof(ImageSettings),
    IsCacheable = true)]
[ViewComponent(Name = "image")]
public sealed class ImageViewComponent : ViewComponent
{
    private readonly IEnumerable<IWidgetMediaProvider> _providers;

    public ImageViewComponent(IEnumerable<IWidgetMediaProvider> providers)
    {
        _providers = providers;
    }

    public async Task<IViewComponentResult> InvokeAsync(ImageSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Only the first registered provider is asked; with no provider or no MediaId the asset
        // stays null and the view still renders.
        var provider = _providers.FirstOrDefault();
        WidgetMediaAsset? asset = provider is not null && settings.MediaId is { } id
            ? await provider.FindAsync(id)
            : null;

        return View(new ImageWidgetViewModel(settings, asset));
    }
}
