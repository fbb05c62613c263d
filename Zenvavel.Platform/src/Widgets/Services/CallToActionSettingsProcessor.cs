/*
 * Sanitizes the call-to-action text and filters both button links in place. A rejected link
 * becomes null rather than a default.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.CallToAction;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class CallToActionSettingsProcessor(WidgetHtmlSanitizer sanitizer) : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (CallToActionSettings)settings;
        // Null text is sanitized as empty, so TextHtml is never null afterwards.
        model.TextHtml = sanitizer.Sanitize(model.TextHtml ?? string.Empty);
        model.PrimaryUrl = WidgetUrlSafety.Normalize(model.PrimaryUrl);
        model.SecondaryUrl = WidgetUrlSafety.Normalize(model.SecondaryUrl);
        return ValueTask.FromResult<object>(model);
    }
}
