/*
 * Renders the card widget from its settings and the image asset found for MediaId, packed into one
 * record for the view.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Card;

/// <summary>نمای کارت.</summary>
public sealed record CardViewModel(CardSettings Settings, WidgetMediaAsset? Asset);

[ViewComponent(Name = "card")]
[Widget("card", DisplayName = "کارت", Category = "general", Icon = "ri-layout-3-line",
    SettingsType = typeof(CardSettings), SettingsProcessorType = typeof(CardSettingsProcessor),
    IsCacheable = true)]
public sealed class CardViewComponent(IEnumerable<IWidgetMediaProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(CardSettings settings)
    {
        // A null settings argument throws ArgumentNullException before any lookup.
        ArgumentNullException.ThrowIfNull(settings);

        // Only the first registered media provider is used. With none registered, or no MediaId,
        // Asset stays null.
        var provider = providers.FirstOrDefault();
        var asset = provider is not null && settings.MediaId is { } id
            ? await provider.FindAsync(id)
            : null;

        return View(new CardViewModel(settings, asset));
    }
}
