using Ganss.Xss;

namespace Zenvavel.Platform.Features.Widgets.Services;

/// <summary>
/// Sanitizes the rich-HTML widget fields. The AngleSharp parser is expensive to
/// construct, so a single instance is reused; Sanitize is safe for concurrent use.
/// Inline style attributes are stripped.
/// </summary>
public sealed class WidgetHtmlSanitizer
{
    private readonly HtmlSanitizer _sanitizer = Create();

    private static HtmlSanitizer Create()
    {
        var sanitizer = new HtmlSanitizer();
        // Removing style from the allowed attributes strips inline styles from every sanitized
        // field.
        sanitizer.AllowedAttributes.Remove("style");

        return sanitizer;
    }

    /// <summary>
    /// Null is sanitized as an empty string, so callers always get a non-null result.
    /// </summary>
    public string Sanitize(string html) => _sanitizer.Sanitize(html ?? string.Empty);
}
