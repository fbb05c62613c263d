/*
 * Checks two post inputs and returns null when one is rejected: a format name, which falls back to
 * "standard" when blank, and a row version decoded from Base64.
 */
namespace Zenvavel.Platform.Features.Posts.Services;

internal static class PostInputRules
{
    public static string? NormalizeFormat(string? format)
    {
        string normalized = string.IsNullOrWhiteSpace(format) ? "standard" : format.Trim();
        // After trimming, a format must be 1 to 64 characters long. It must start with an ASCII
        // letter and use only letters, digits, '-', '.' and '_'.
        if (normalized.Length > 64 || !char.IsAsciiLetter(normalized[0])
            || !normalized.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'))
        {
            return null;
        }

        return normalized;
    }

    public static byte[]? ParseRowVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            // Malformed Base64 is caught below and yields null, the same as blank input.
            return Convert.FromBase64String(value);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
