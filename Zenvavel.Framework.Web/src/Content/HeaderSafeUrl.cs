using System.Text;

namespace Zenvavel.Framework.Web.Content;

/// <summary>
/// Makes a URL fit for a response header such as Location: characters outside printable ASCII
/// (Persian slugs, control characters) are percent-encoded as UTF-8; everything else, existing
/// escapes included, is kept as written.
/// </summary>
public static class HeaderSafeUrl
{
    public static string Encode(string url)
    {
        ArgumentNullException.ThrowIfNull(url);

        if (!url.Any(NeedsEncoding))
        {
            return url;
        }

        var builder = new StringBuilder(url.Length * 2);
        Span<byte> bytes = stackalloc byte[4];
        for (var index = 0; index < url.Length; index++)
        {
            var current = url[index];
            if (!NeedsEncoding(current))
            {
                builder.Append(current);
                continue;
            }

            // A surrogate pair is encoded as one code point; a lone surrogate becomes U+FFFD.
            var length = char.IsHighSurrogate(current) && index + 1 < url.Length && char.IsLowSurrogate(url[index + 1])
                ? Encoding.UTF8.GetBytes(url.AsSpan(index++, 2), bytes)
                : Encoding.UTF8.GetBytes(char.IsSurrogate(current) ? "\uFFFD" : current.ToString(), bytes);
            foreach (var value in bytes[..length])
            {
                builder.Append('%').Append(value.ToString("X2"));
            }
        }

        return builder.ToString();
    }

    private static bool NeedsEncoding(char value) => value <= 0x20 || value >= 0x7F;
}
