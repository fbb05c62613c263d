/*
 * Normalizes submitted widget settings before use. Each processor casts the boxed settings to its
 * widget's settings class, passes rich-HTML fields through the shared WidgetHtmlSanitizer and link
 * and icon fields through WidgetUrlSafety, and returns the same mutated instance. The work is
 * synchronous, so each result is wrapped in a completed ValueTask and the cancellation token is
 * not consulted. A processor given settings of another type throws InvalidCastException at the
 * cast.
 */
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Catalog.Alert;
using Zenvavel.Platform.Features.Widgets.Catalog.Button;
using Zenvavel.Platform.Features.Widgets.Catalog.Hero;
using Zenvavel.Platform.Features.Widgets.Catalog.Icon;
using Zenvavel.Platform.Features.Widgets.Catalog.IconBox;
using Zenvavel.Platform.Features.Widgets.Catalog.ImageBox;
using Zenvavel.Platform.Features.Widgets.Catalog.Tabs;
using Zenvavel.Platform.Features.Widgets.Catalog.Text;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class TextSettingsProcessor : IWidgetSettingsProcessor
{
    private readonly WidgetHtmlSanitizer _sanitizer;
    public TextSettingsProcessor(WidgetHtmlSanitizer sanitizer) { _sanitizer = sanitizer; }

    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        // The direct cast assumes the caller pairs this processor with TextSettings; a null Html
        // is sanitized as an empty string.
        var value = (TextSettings)settings;
        value.Html = _sanitizer.Sanitize(value.Html ?? string.Empty);
        // Returns the input object itself, changed in place.
        return ValueTask.FromResult<object>(value);
    }
}

internal sealed class HeroSettingsProcessor : IWidgetSettingsProcessor
{
    private readonly WidgetHtmlSanitizer _sanitizer;
    public HeroSettingsProcessor(WidgetHtmlSanitizer sanitizer) { _sanitizer = sanitizer; }

    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var value = (HeroSettings)settings;
        value.TextHtml = _sanitizer.Sanitize(value.TextHtml ?? string.Empty);
        // Unlike the button, a null result from Normalize is kept, so ButtonUrl may end up null.
        value.ButtonUrl = WidgetUrlSafety.Normalize(value.ButtonUrl);
        return ValueTask.FromResult<object>(value);
    }
}

internal sealed class ButtonSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var value = (ButtonSettings)settings;
        // Where Normalize yields null, the link falls back to "#", so Url is never null
        // afterwards; Icon has no fallback and may be null.
        value.Url = WidgetUrlSafety.Normalize(value.Url) ?? "#";
        value.Icon = WidgetUrlSafety.SafeIconClass(value.Icon);
        return ValueTask.FromResult<object>(value);
    }
}

internal sealed class IconSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var value = (IconSettings)settings;
        // When SafeIconClass returns null, the default ri-star-line is used, so this widget always
        // has an icon, while its URL stays optional.
        value.Icon = WidgetUrlSafety.SafeIconClass(value.Icon) ?? "ri-star-line";
        value.Url = WidgetUrlSafety.Normalize(value.Url);
        return ValueTask.FromResult<object>(value);
    }
}

internal sealed class IconBoxSettingsProcessor : IWidgetSettingsProcessor
{
    private readonly WidgetHtmlSanitizer _sanitizer;
    public IconBoxSettingsProcessor(WidgetHtmlSanitizer sanitizer) { _sanitizer = sanitizer; }

    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var value = (IconBoxSettings)settings;
        value.Icon = WidgetUrlSafety.SafeIconClass(value.Icon) ?? "ri-star-line";
        value.DescriptionHtml = _sanitizer.Sanitize(value.DescriptionHtml ?? string.Empty);
        value.Url = WidgetUrlSafety.Normalize(value.Url);
        return ValueTask.FromResult<object>(value);
    }
}

internal sealed class ImageBoxSettingsProcessor : IWidgetSettingsProcessor
{
    private readonly WidgetHtmlSanitizer _sanitizer;
    public ImageBoxSettingsProcessor(WidgetHtmlSanitizer sanitizer) { _sanitizer = sanitizer; }

    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var value = (ImageBoxSettings)settings;
        value.DescriptionHtml = _sanitizer.Sanitize(value.DescriptionHtml ?? string.Empty);
        value.Url = WidgetUrlSafety.Normalize(value.Url);
        return ValueTask.FromResult<object>(value);
    }
}

internal sealed class AlertSettingsProcessor : IWidgetSettingsProcessor
{
    private readonly WidgetHtmlSanitizer _sanitizer;
    public AlertSettingsProcessor(WidgetHtmlSanitizer sanitizer) { _sanitizer = sanitizer; }

    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var value = (AlertSettings)settings;
        value.DescriptionHtml = _sanitizer.Sanitize(value.DescriptionHtml ?? string.Empty);
        // Unlike Icon and IconBox, the alert icon has no default, so a null result leaves the
        // alert without an icon.
        value.Icon = WidgetUrlSafety.SafeIconClass(value.Icon);
        return ValueTask.FromResult<object>(value);
    }
}

internal sealed class TabsSettingsProcessor : IWidgetSettingsProcessor
{
    private readonly WidgetHtmlSanitizer _sanitizer;
    public TabsSettingsProcessor(WidgetHtmlSanitizer sanitizer) { _sanitizer = sanitizer; }

    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
    {
        var value = (TabsSettings)settings;
        // A null Items list is iterated as empty instead of throwing, and each tab item is edited
        // in place.
        foreach (var item in value.Items ?? new List<TabItem>())
        {
            item.Html = _sanitizer.Sanitize(item.Html ?? string.Empty);
            item.Icon = WidgetUrlSafety.SafeIconClass(item.Icon);
        }
        // Panels is passed to WidgetBlockParser.SanitizeBlocks with the same sanitizer; a blank or
        // whitespace-only value is left as it is, not cleared.
        if (!string.IsNullOrWhiteSpace(value.Panels))
        {
            value.Panels = WidgetBlockParser.SanitizeBlocks(value.Panels, _sanitizer);
        }
        return ValueTask.FromResult<object>(value);
    }
}
