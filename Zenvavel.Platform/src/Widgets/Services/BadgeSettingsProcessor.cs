/*
 * Filters a badge's icon class and link in place; each becomes null when WidgetUrlSafety rejects
 * it.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Badge;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class BadgeSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (BadgeSettings)settings;
        model.Icon = WidgetUrlSafety.SafeIconClass(model.Icon);
        // For example, a javascript: link has a disallowed scheme and is cleared.
        model.Url = WidgetUrlSafety.Normalize(model.Url);
        return ValueTask.FromResult<object>(model);
    }
}
