/*
 * Filters the back-to-top icon class in place and returns the same settings instance.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.PageTools;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class BackToTopSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (BackToTopSettings)settings;
        // A blank or pattern-failing icon falls back to the arrow default, so Icon is never null.
        model.Icon = WidgetUrlSafety.SafeIconClass(model.Icon) ?? "ri-arrow-up-line";
        return ValueTask.FromResult<object>(model);
    }
}
