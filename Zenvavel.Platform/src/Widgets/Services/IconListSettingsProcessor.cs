/*
 * Filters the icon class and link of every row in place and returns the same instance.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.IconList;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class IconListSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (IconListSettings)settings;
        // A null Rows collection is iterated as empty, and rejected values become null.
        foreach (var row in model.Rows ?? [])
        {
            row.Icon = WidgetUrlSafety.SafeIconClass(row.Icon);
            row.Url = WidgetUrlSafety.Normalize(row.Url);
        }
        return ValueTask.FromResult<object>(model);
    }
}
