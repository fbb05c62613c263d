using System.Globalization;
using System.Net;

namespace Zenvavel.Framework.Core.Hosting;

/// <summary>The authority part of a site address: a host name with an optional port.</summary>
public static class SiteAuthority
{
    private static readonly IdnMapping Idn = new() { AllowUnassigned = false, UseStd3AsciiRules = true };

    /// <summary>
    /// Splits <c>name[:port]</c> (IPv6 in brackets) into its lower-case name, without brackets,
    /// and its port. False for a blank value, an empty name or a port outside 1..65535.
    /// </summary>
    public static bool TrySplit(string? authority, out string name, out int? port)
    {
        name = string.Empty;
        port = null;
        var text = authority?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        string host;
        string? portText = null;
        if (text[0] == '[')
        {
            var close = text.IndexOf(']');
            if (close < 0)
            {
                return false;
            }

            host = text[1..close];
            var rest = text[(close + 1)..];
            if (rest.Length > 0)
            {
                if (rest[0] != ':')
                {
                    return false;
                }

                portText = rest[1..];
            }
        }
        else
        {
            var colon = text.LastIndexOf(':');
            if (colon >= 0 && text.IndexOf(':') != colon)
            {
                // More than one colon: a bare IPv6 address without a port.
                host = text;
            }
            else if (colon >= 0)
            {
                host = text[..colon];
                portText = text[(colon + 1)..];
            }
            else
            {
                host = text;
            }
        }

        if (host.Length == 0)
        {
            return false;
        }

        if (portText is not null)
        {
            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                || value is < 1 or > 65535)
            {
                return false;
            }

            port = value;
        }

        name = host.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Whether two authorities name the same host and port: names compare case-insensitively and in
    /// either wire form (Unicode or punycode), a trailing dot ignored. False when either is missing
    /// or malformed.
    /// </summary>
    public static bool AreEquivalent(string? left, string? right)
    {
        if (!TrySplit(left, out var leftName, out var leftPort)
            || !TrySplit(right, out var rightName, out var rightPort)
            || leftPort != rightPort)
        {
            return false;
        }

        return TryAsciiName(leftName, out var leftAscii)
            && TryAsciiName(rightName, out var rightAscii)
            && string.Equals(leftAscii, rightAscii, StringComparison.Ordinal);
    }

    /// <summary>The punycode (ASCII) form of a host name, lower case, without a trailing dot; IP addresses in their canonical text.</summary>
    internal static bool TryAsciiName(string name, out string ascii)
    {
        ascii = string.Empty;
        var trimmed = name.TrimEnd('.');
        if (trimmed.Length == 0)
        {
            return false;
        }

        if (IPAddress.TryParse(trimmed, out var address) && (trimmed.Contains(':') || IsDottedQuad(trimmed)))
        {
            ascii = address.ToString().ToLowerInvariant();
            return true;
        }

        try
        {
            ascii = Idn.GetAscii(trimmed).ToLowerInvariant();
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The Unicode form of a host name that <see cref="TryAsciiName"/> accepted.</summary>
    internal static string UnicodeName(string ascii) =>
        ascii.Contains(':') || IsDottedQuad(ascii) ? ascii : Idn.GetUnicode(ascii).ToLowerInvariant();

    private static bool IsDottedQuad(string text)
    {
        var parts = text.Split('.');
        return parts.Length == 4 && parts.All(part => part.Length is > 0 and <= 3 && part.All(char.IsAsciiDigit));
    }
}
