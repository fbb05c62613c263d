/*
 * Sanitizes the notice text and filters its icon class and action link in place.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.NoticeBar;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class NoticeBarSettingsProcessor(WidgetHtmlSanitizer sanitizer) : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (NoticeBarSettings)settings;
        // Null text is sanitized as empty text.
        model.TextHtml = sanitizer.Sanitize(model.TextHtml ?? string.Empty);
        model.Icon = WidgetUrlSafety.SafeIconClass(model.Icon);
        // A rejected action link becomes null rather than a default.
        model.ActionUrl = WidgetUrlSafety.Normalize(model.ActionUrl);
        return ValueTask.FromResult<object>(model);
    }
}
