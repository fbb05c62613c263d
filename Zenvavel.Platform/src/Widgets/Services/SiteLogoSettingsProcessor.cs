/*
 * Filters the logo's link in place and returns the same instance.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.SiteLogo;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class SiteLogoSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (SiteLogoSettings)settings;
        // Site paths and absolute http or https addresses pass; anything else becomes null.
        model.Url = WidgetUrlSafety.Normalize(model.Url);
        return ValueTask.FromResult<object>(model);
    }
}
