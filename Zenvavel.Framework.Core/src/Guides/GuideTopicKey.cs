namespace Zenvavel.Framework.Core.Guides;

public static class GuideTopicKey
{
    public const int MaxLength = 128;

    /// <summary>
    /// The canonical form of a dotted topic key (<c>admin.posts.edit</c>): trimmed, lower-case,
    /// segments of letters, digits, <c>-</c> or <c>_</c>. Null when the key is not of that form.
    /// </summary>
    public static string? Canonicalize(string? key)
    {
        var text = key?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(text) || text.Length > MaxLength)
        {
            return null;
        }
        foreach (var segment in text.Split('.'))
        {
            if (segment.Length == 0 || !segment.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '-' or '_'))
            {
                return null;
            }
        }
        return text;
    }
}
