/*
 * Filters the menu toggle's icon class in place and returns the same instance.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Menu;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class MenuWidgetSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (MenuSettings)settings;
        // A blank or rejected icon falls back to the menu default, so ToggleIcon is never null.
        model.ToggleIcon = WidgetUrlSafety.SafeIconClass(model.ToggleIcon) ?? "ri-menu-line";
        return ValueTask.FromResult<object>(model);
    }
}
