/*
 * Filters the heading's optional link in place and returns the same settings instance.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Heading;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class HeadingSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (HeadingSettings)settings;
        // A blank link also becomes null rather than an empty string.
        model.Url = WidgetUrlSafety.Normalize(model.Url);
        return ValueTask.FromResult<object>(model);
    }
}
