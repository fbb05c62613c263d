/*
 * Filters the plan's icon and button link, then each feature's icon, all in place, and returns the
 * same instance.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.PricingTable;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class PricingTableSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (PricingTableSettings)settings;
        model.Icon = WidgetUrlSafety.SafeIconClass(model.Icon);
        model.ButtonUrl = WidgetUrlSafety.Normalize(model.ButtonUrl);
        foreach (var feature in model.Features ?? [])
        {
            // Feature icons fall back to the check icon, unlike the plan icon above, which can end
            // up null.
            feature.Icon = WidgetUrlSafety.SafeIconClass(feature.Icon) ?? "ri-check-line";
        }
        return ValueTask.FromResult<object>(model);
    }
}
