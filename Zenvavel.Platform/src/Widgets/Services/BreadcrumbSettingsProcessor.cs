/*
 * Filters the icon class and link of every breadcrumb item in place and leaves the other fields
 * untouched.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Breadcrumb;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class BreadcrumbSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (BreadcrumbSettings)settings;
        // A null Items collection is iterated as empty instead of throwing.
        foreach (var item in model.Items ?? [])
        {
            item.Icon = WidgetUrlSafety.SafeIconClass(item.Icon);
            item.Url = WidgetUrlSafety.Normalize(item.Url);
        }
        return ValueTask.FromResult<object>(model);
    }
}
