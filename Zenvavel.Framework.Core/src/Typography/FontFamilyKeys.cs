using System.Text.RegularExpressions;

namespace Zenvavel.Framework.Core.Typography;

/// <summary>The shape of a font family key: lowercase kebab-case, 1-32 characters, starting with a letter.</summary>
public static partial class FontFamilyKeys
{
    public const int MaxLength = 32;

    public static bool IsValidKey(string? key)
        => key is { Length: > 0 and <= MaxLength } && KeyPattern().IsMatch(key);

    [GeneratedRegex("^[a-z][a-z0-9]*(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyPattern();
}
