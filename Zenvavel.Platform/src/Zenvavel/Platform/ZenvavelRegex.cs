using System.Text.RegularExpressions;

namespace Zenvavel.Platform;

/// <summary>
/// Hosts platform <see cref="GeneratedRegexAttribute"/> patterns.
/// </summary>
internal static partial class ZenvavelRegex
{
    /// <summary>Matches a reasonable page section/layout name: an ASCII-letter start, then letters, digits, spaces, underscores, or hyphens.</summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9 _-]{0,80}$", RegexOptions.CultureInvariant)]
    public static partial Regex LabelName();
}
