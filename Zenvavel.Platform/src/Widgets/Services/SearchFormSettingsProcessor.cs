/*
 * Filters the search form's icon class and action address in place, filling in a default for
 * either one when it is rejected.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.SearchForm;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class SearchFormSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (SearchFormSettings)settings;
        model.Icon = WidgetUrlSafety.SafeIconClass(model.Icon) ?? "ri-search-line";
        // A blank or disallowed action falls back to "/posts", so Action is never null.
        model.Action = WidgetUrlSafety.Normalize(model.Action) ?? "/posts";
        return ValueTask.FromResult<object>(model);
    }
}
