namespace Zenvavel.Framework.Web.Content;

/// <summary>
/// Prepares author-supplied CSS for a <c>&lt;style&gt;</c> element: CSS never needs a '&lt;', so every one
/// is dropped and the text can't close the element or open markup of its own.
/// </summary>
public static class CssSanitizer
{
    /// <summary>Null, empty or whitespace-only CSS is stored as null.</summary>
    public static string? Sanitize(string? css)
    {
        if (string.IsNullOrWhiteSpace(css))
        {
            return null;
        }

        var cleaned = css.Replace("<", string.Empty, StringComparison.Ordinal).Trim();
        return cleaned.Length == 0 ? null : cleaned;
    }
}
