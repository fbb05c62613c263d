/*
 * Filters each social item's icon class and link in place, with fallbacks so neither ends up null.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.SocialIcons;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class SocialIconsSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (SocialIconsSettings)settings;
        foreach (var item in model.Items ?? [])
        {
            item.Icon = WidgetUrlSafety.SafeIconClass(item.Icon) ?? "ri-link";
            // A rejected link becomes "#", a fragment that itself passes Normalize.
            item.Url = WidgetUrlSafety.Normalize(item.Url) ?? "#";
        }
        return ValueTask.FromResult<object>(model);
    }
}
