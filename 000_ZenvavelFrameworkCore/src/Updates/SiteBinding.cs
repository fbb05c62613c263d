using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Zenvavel.Framework.Core.Updates;

/// <summary>The normal forms of the host and IP scope a lease binds a site to.</summary>
public static class SiteBinding
{
    private static readonly IdnMapping Idn = new();

    /// <summary>
    /// Lower-case Unicode host name (or IP literal), no trailing dot, with an optional port.
    /// Anything else (scheme, path, user info, bad port, invalid name) fails.
    /// </summary>
    public static bool TryNormalizeHost(string? host, [NotNullWhen(true)] out string? normalized)
    {
        normalized = null;
        if (string.IsNullOrWhiteSpace(host) || !TrySplit(host.Trim(), out var name, out var port))
        {
            return false;
        }
        string canonical;
        if (name.StartsWith('['))
        {
            if (!name.EndsWith(']') || !IPAddress.TryParse(name[1..^1], out var v6)
                || v6.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return false;
            }
            canonical = "[" + v6 + "]";
        }
        else if (IPAddress.TryParse(name, out var v4) && v4.AddressFamily == AddressFamily.InterNetwork)
        {
            canonical = v4.ToString();
        }
        else
        {
            name = name.TrimEnd('.');
            if (name.Length == 0 || name.Any(c => char.IsWhiteSpace(c) || c is '/' or '\\' or '@' or '?' or '#' or ':' or '[' or ']'))
            {
                return false;
            }
            try
            {
                canonical = Idn.GetUnicode(Idn.GetAscii(name.ToLowerInvariant())).ToLowerInvariant();
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
        normalized = port is null ? canonical : canonical + ":" + port.Value.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>A blank scope is valid and normalizes to null; otherwise an IP address or CIDR block.</summary>
    public static bool TryNormalizeIpScope(string? scope, out string? normalized)
    {
        normalized = null;
        if (string.IsNullOrWhiteSpace(scope))
        {
            return true;
        }
        var parts = scope.Trim().Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var address))
        {
            return false;
        }
        if (parts.Length == 1)
        {
            normalized = address.ToString();
            return true;
        }
        var maxPrefix = address.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
        if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var prefix) || prefix > maxPrefix)
        {
            return false;
        }
        normalized = address + "/" + prefix.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>The licensed host as written and, for an internationalized name, its punycode form.</summary>
    public static (string Bare, string? Punycode) LicensedHostAliases(string licensedDomain)
    {
        ArgumentNullException.ThrowIfNull(licensedDomain);
        if (!TrySplit(licensedDomain, out var name, out var port) || name.StartsWith('['))
        {
            return (licensedDomain, null);
        }
        string ascii;
        try
        {
            ascii = Idn.GetAscii(name);
        }
        catch (ArgumentException)
        {
            return (licensedDomain, null);
        }
        var punycode = port is null ? ascii : ascii + ":" + port.Value.ToString(CultureInfo.InvariantCulture);
        return (licensedDomain, string.Equals(punycode, licensedDomain, StringComparison.OrdinalIgnoreCase) ? null : punycode);
    }

    /// <summary>True when the request host, once normalized, names the licensed domain.</summary>
    public static bool IsLicensedHost(string licensedDomain, string? requestHost)
    {
        if (string.IsNullOrEmpty(licensedDomain) || !TryNormalizeHost(requestHost, out var host))
        {
            return false;
        }
        if (string.Equals(host, licensedDomain, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        var (_, punycode) = LicensedHostAliases(licensedDomain);
        return punycode is not null && string.Equals(LicensedHostAliases(host).Punycode ?? host, punycode, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TrySplit(string authority, out string name, out int? port)
    {
        name = authority;
        port = null;
        var colon = authority.LastIndexOf(':');
        // A bare IPv6 literal has several colons and no brackets; it is not a host here.
        if (colon >= 0 && authority.IndexOf(':') != colon && !authority.StartsWith('['))
        {
            return false;
        }
        if (colon > 0 && (!authority.StartsWith('[') || authority[colon - 1] == ']'))
        {
            if (!int.TryParse(authority[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                || value is < 1 or > 65535)
            {
                return false;
            }
            name = authority[..colon];
            port = value;
        }
        return name.Length > 0;
    }
}
