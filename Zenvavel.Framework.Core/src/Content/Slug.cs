using System.Globalization;
using System.Text;

namespace Zenvavel.Framework.Core.Content;

/// <summary>Turns a title or requested slug into a URL segment.</summary>
public static class Slug
{
    /// <summary>
    /// Lowercases the text and keeps its letters and digits (Persian letters included); spaces,
    /// hyphens, underscores and zero-width non-joiners become single hyphens, everything else is
    /// dropped. Blank input gives an empty string.
    /// </summary>
    public static string Generate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var character in value.Normalize(NormalizationForm.FormKC).ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(character) || CharUnicodeInfo.GetUnicodeCategory(character) is UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
            else if ((char.IsWhiteSpace(character) || character is '-' or '_' or '\u200C')
                && builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        return builder.ToString().Trim('-');
    }
}
