/*
 * Sanitizes a card's HTML text and filters its icon class and link in place, returning the same
 * instance.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Card;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class CardSettingsProcessor(WidgetHtmlSanitizer sanitizer) : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (CardSettings)settings;
        // Null text is treated as empty before sanitizing.
        model.TextHtml = sanitizer.Sanitize(model.TextHtml ?? string.Empty);
        // Rejected icons and links become null, with no fallback.
        model.Icon = WidgetUrlSafety.SafeIconClass(model.Icon);
        model.Url = WidgetUrlSafety.Normalize(model.Url);
        return ValueTask.FromResult<object>(model);
    }
}
