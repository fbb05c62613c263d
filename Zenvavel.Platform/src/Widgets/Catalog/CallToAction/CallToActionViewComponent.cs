/*
 * Renders the call-to-action widget by pairing its settings with the looked-up background image in
 * one record that the view receives.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.CallToAction;

/// <summary>مدل نمای فراخوان اقدام.</summary>
public sealed record CallToActionViewModel(CallToActionSettings Settings, WidgetMediaAsset? Asset);

[ViewComponent(Name = "call-to-action")]
[Widget("callToAction", DisplayName = "فراخوان اقدام", Category = "general",
    Icon = "ri-megaphone-line", SettingsType = typeof(CallToActionSettings),
    SettingsProcessorType = typeof(CallToActionSettingsProcessor), IsCacheable = true)]
public sealed class CallToActionViewComponent(IEnumerable<IWidgetMediaProvider> providers)
    : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(CallToActionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var provider = providers.FirstOrDefault();
        // Only the first registered provider is asked. With no provider, or no MediaId, Asset is
        // null and no lookup runs.
        var asset = provider is not null && settings.MediaId is { } id
            ? await provider.FindAsync(id)
            : null;

        return View(new CallToActionViewModel(settings, asset));
    }
}
