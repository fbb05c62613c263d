/*
 * Filters the icon and link of every row, then the footer link, all in place. Rejected values
 * become null.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.ListGroup;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class ListGroupSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (ListGroupSettings)settings;
        foreach (var row in model.Rows ?? [])
        {
            row.Icon = WidgetUrlSafety.SafeIconClass(row.Icon);
            row.Url = WidgetUrlSafety.Normalize(row.Url);
        }
        // The footer link is filtered even when Rows is null or empty.
        model.FooterUrl = WidgetUrlSafety.Normalize(model.FooterUrl);
        return ValueTask.FromResult<object>(model);
    }
}
