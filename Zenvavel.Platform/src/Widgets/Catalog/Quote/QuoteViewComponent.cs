using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Quote;

/// <summary>What the quote view needs: the settings and the speaker image, when one is set and found.</summary>
public sealed record QuoteViewModel(QuoteSettings Settings, WidgetMediaAsset? Asset);

/// <summary>
/// Renders the "quote" widget: the sanitized quotation with its speaker.
/// </summary>
[ViewComponent(Name = "quote")]
[Widget("quote", DisplayName = "نقل‌قول", Category = "basic", Icon = "ri-double-quotes-r",
    SettingsType = typeof(QuoteSettings),
    SettingsProcessorType = typeof(QuoteSettingsProcessor),
    IsCacheable = true)]
public sealed class QuoteViewComponent(IEnumerable<IWidgetMediaProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(QuoteSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Only the first media provider is consulted; without one, or without an image, the quote
        // renders with no speaker image.
        var provider = providers.FirstOrDefault();
        var asset = provider is not null && settings.MediaId is { } id
            ? await provider.FindAsync(id)
            : null;

        return View(new QuoteViewModel(settings, asset));
    }
}
