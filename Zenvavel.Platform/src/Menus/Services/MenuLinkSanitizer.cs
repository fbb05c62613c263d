namespace Zenvavel.Platform.Features.Menus.Services;

/// <summary>
/// Cleans the free-text fields of a menu item before they are stored: plain text, attribute
/// tokens (CSS classes, rel, icon) and custom link addresses.
/// </summary>
internal static class MenuLinkSanitizer
{
    /// <summary>Stored custom addresses are capped at the column's 1,024 characters.</summary>
    private const int MaxUrlLength = 1024;

    /// <summary>Trimmed text cut to <paramref name="maxLength"/>; blank gives null.</summary>
    public static string? Text(string? value, int maxLength)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed[..Math.Min(trimmed.Length, maxLength)].TrimEnd();
    }

    /// <summary>
    /// Space-separated tokens made of letters, digits, '-', '_' and ':' only; other characters are
    /// dropped, so nothing can break out of the attribute. Blank gives null.
    /// </summary>
    public static string? Token(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var tokens = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(token => new string(token.Where(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or ':').ToArray()))
            .Where(token => token.Length > 0);
        return Text(string.Join(' ', tokens), maxLength);
    }

    /// <summary>
    /// Keeps site-relative addresses ("/", "#", "?"), and absolute http, https, mailto and tel
    /// addresses; any other scheme (javascript:, data:, ...) and protocol-relative "//host" give
    /// null.
    /// </summary>
    public static string? Url(string? value)
    {
        var url = value?.Trim();
        if (string.IsNullOrEmpty(url) || url.Length > MaxUrlLength || url.Any(char.IsControl))
        {
            return null;
        }

        if (url[0] is '#' or '?' || (url[0] == '/' && !url.StartsWith("//", StringComparison.Ordinal) && !url.StartsWith("/\\", StringComparison.Ordinal)))
        {
            return url;
        }

        return Uri.TryCreate(url, UriKind.Absolute, out var absolute)
            && absolute.Scheme is "http" or "https" or "mailto" or "tel"
            ? url
            : null;
    }
}
