using System.Globalization;
using System.Net;
using Zenvavel.Framework.Core.Hosting;

namespace Zenvavel.Framework.Core.Updates;

/// <summary>
/// The canonical forms of what a licence binds a site to: its host (lower-case Unicode name, no
/// trailing dot, with the port when one is given) and its allowed IP scope (addresses or CIDR
/// ranges in canonical text, comma-separated).
/// </summary>
public static class SiteBinding
{
    /// <summary>
    /// The canonical form of a host, or false when it is not a bare <c>name[:port]</c> (no scheme,
    /// path, user info or spaces) with a valid name.
    /// </summary>
    public static bool TryNormalizeHost(string? host, out string normalized)
    {
        normalized = string.Empty;
        var text = host?.Trim();
        if (string.IsNullOrEmpty(text) || text.IndexOfAny(['/', '\\', '@', '?', '#', ' ', '\t']) >= 0)
        {
            return false;
        }

        if (!SiteAuthority.TrySplit(text, out var name, out var port) || !SiteAuthority.TryAsciiName(name, out var ascii))
        {
            return false;
        }

        var unicode = SiteAuthority.UnicodeName(ascii);
        var display = unicode.Contains(':') ? $"[{unicode}]" : unicode;
        normalized = port is { } value ? string.Create(CultureInfo.InvariantCulture, $"{display}:{value}") : display;
        return true;
    }

    /// <summary>The canonical form of a host; throws <see cref="ArgumentException"/> when it has none.</summary>
    public static string NormalizeHost(string? host) =>
        TryNormalizeHost(host, out var normalized)
            ? normalized
            : throw new ArgumentException($"'{host}' is not a valid site host.", nameof(host));

    /// <summary>
    /// The canonical form of an IP scope: null for a blank scope; otherwise each comma-separated
    /// address or CIDR range in canonical text. False when any entry is malformed.
    /// </summary>
    public static bool TryNormalizeIpScope(string? scope, out string? normalized)
    {
        normalized = null;
        if (string.IsNullOrWhiteSpace(scope))
        {
            return true;
        }

        var entries = new List<string>();
        foreach (var raw in scope.Split(',', StringSplitOptions.TrimEntries))
        {
            var slash = raw.IndexOf('/');
            var addressText = slash < 0 ? raw : raw[..slash];
            if (!IPAddress.TryParse(addressText, out var address))
            {
                return false;
            }

            var maximum = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128;
            if (slash < 0)
            {
                entries.Add(address.ToString());
                continue;
            }

            if (!int.TryParse(raw[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var prefix)
                || prefix > maximum)
            {
                return false;
            }

            entries.Add(string.Create(CultureInfo.InvariantCulture, $"{address}/{prefix}"));
        }

        normalized = string.Join(",", entries);
        return true;
    }

    /// <summary>
    /// The two wire forms of a licensed domain: as written (its canonical Unicode form) and, when
    /// it differs, its punycode form.
    /// </summary>
    public static (string Bare, string? Punycode) LicensedHostAliases(string domain)
    {
        ArgumentNullException.ThrowIfNull(domain);
        if (!SiteAuthority.TrySplit(domain, out var name, out var port) || !SiteAuthority.TryAsciiName(name, out var ascii)
            || string.Equals(ascii, name.TrimEnd('.'), StringComparison.Ordinal))
        {
            return (domain, null);
        }

        var punycode = port is { } value ? string.Create(CultureInfo.InvariantCulture, $"{ascii}:{value}") : ascii;
        return (domain, punycode);
    }

    /// <summary>
    /// Whether a request for <paramref name="host"/> is for the licensed <paramref name="domain"/>:
    /// the same name in either wire form, case-insensitively, on the same port.
    /// </summary>
    public static bool IsLicensedHost(string? domain, string? host) =>
        TryNormalizeHost(host, out var normalized) && SiteAuthority.AreEquivalent(normalized, domain);
}
