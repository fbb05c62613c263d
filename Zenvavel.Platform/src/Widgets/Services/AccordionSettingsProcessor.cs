/*
 * Cleans accordion settings in place and returns the same instance. Each item's HTML is sanitized
 * and its icon class filtered, then Panels is reparsed and rebuilt with sanitized bodies.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Accordion;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class AccordionSettingsProcessor(WidgetHtmlSanitizer sanitizer) : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var model = (AccordionSettings)settings;
        foreach (var item in model.Items ?? [])
        {
            // Null HTML is treated as empty, so Html is never null afterwards.
            item.Html = sanitizer.Sanitize(item.Html ?? string.Empty);
            item.Icon = WidgetUrlSafety.SafeIconClass(item.Icon);
        }
        // هر بلوک: عنوان در خط اول، بدن پس از آن
        if (!string.IsNullOrWhiteSpace(model.Panels))
            model.Panels = WidgetBlockParser.SanitizeBlocks(model.Panels, sanitizer);
        return ValueTask.FromResult<object>(model);
    }
}
