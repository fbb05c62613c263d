/*
 * Filters the figure's link in place; a link that fails WidgetUrlSafety.Normalize becomes null.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Figure;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class FigureSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (FigureSettings)settings;
        // A leading-slash path such as "/about" is kept, but "//host" is not.
        model.Url = WidgetUrlSafety.Normalize(model.Url);
        return ValueTask.FromResult<object>(model);
    }
}
