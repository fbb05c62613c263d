/*
 * Sanitizes the quote's HTML text in place and returns the same settings instance.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Quote;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class QuoteSettingsProcessor(WidgetHtmlSanitizer sanitizer) : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (QuoteSettings)settings;
        // Null text is treated as empty, so TextHtml is never null afterwards.
        model.TextHtml = sanitizer.Sanitize(model.TextHtml ?? string.Empty);
        return ValueTask.FromResult<object>(model);
    }
}
