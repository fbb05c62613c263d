/*
 * Filters strings taken from widget settings. Normalize keeps only site-relative links or links
 * with an allowed scheme, SafeIconClass keeps class lists that match a pattern, and IsSafeEmbedId
 * checks video ids.
 */
using System.Text.RegularExpressions;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal static partial class WidgetUrlSafety
{
    /// <summary>فقط نشانی‌های درون‌سایتی و پروتکل‌های ایمن می‌گذرند؛ بقیه پاک می‌شود.</summary>
    public static string? Normalize(string? value)
    {
        value = value?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        // Site-relative paths and fragments pass. A value starting with "//" is refused because it
        // begins a protocol-relative address.
        if ((value.StartsWith('/') && !value.StartsWith("//", StringComparison.Ordinal)) || value.StartsWith('#'))
            return value;
        // Uri lowercases the scheme, so an uppercase "HTTPS:" prefix still passes.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme is "http" or "https" or "mailto" or "tel"))
            return value;
        return null;
    }

    public static string? SafeIconClass(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        return IconClassPattern().IsMatch(trimmed) ? trimmed : null;
    }

    public static bool IsSafeEmbedId(string value) => EmbedIdPattern().IsMatch(value);

    /// <summary>
    /// The value must start with a letter; spaces are allowed, so several classes can be given.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9 _-]{0,80}$", RegexOptions.CultureInvariant)]
    private static partial Regex IconClassPattern();

    /// <summary>
    /// Allows 1 to 64 letters, digits, underscores or hyphens, so no slash, dot or query character
    /// can reach an embed path.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant)]
    private static partial Regex EmbedIdPattern();
}
