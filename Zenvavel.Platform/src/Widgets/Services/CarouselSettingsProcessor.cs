/*
 * Filters the link of every carousel slide in place. A slide with a rejected link keeps its other
 * fields and gets a null Url.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Carousel;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class CarouselSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        // The cast throws if the settings object is not CarouselSettings.
        var model = (CarouselSettings)settings;
        // نشانی‌های نامعتبر (javascript: و مانند آن) حذف می‌شوند.
        foreach (var slide in model.Slides ?? [])
        {
            slide.Url = WidgetUrlSafety.Normalize(slide.Url);
        }
        return ValueTask.FromResult<object>(model);
    }
}
