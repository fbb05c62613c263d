using System.Globalization;

namespace Zenvavel.Framework.Core.Updates;

/// <summary>The text a site signs with its site key for every request to the update service (protocol 2).</summary>
public static class SiteIdentityProtocol
{
    public const string Version = "2";

    /// <summary>
    /// One field per line, in a fixed order: protocol tag, site id, upper-case method, path and
    /// query as sent, Unix seconds, lower-case hex SHA-256 of the body, licensed domain and server
    /// fingerprint. Changing any field changes the payload.
    /// </summary>
    public static string CreateCanonicalPayload(
        Guid siteId,
        string method,
        string pathAndQuery,
        long timestampUnixSeconds,
        string bodySha256Hex,
        string domain,
        string fingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentNullException.ThrowIfNull(pathAndQuery);
        ArgumentException.ThrowIfNullOrWhiteSpace(bodySha256Hex);
        ArgumentException.ThrowIfNullOrWhiteSpace(domain);
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        return string.Join('\n',
            "zenvavel.site-request.v" + Version,
            siteId.ToString("D", CultureInfo.InvariantCulture),
            method.ToUpperInvariant(),
            pathAndQuery,
            timestampUnixSeconds.ToString(CultureInfo.InvariantCulture),
            bodySha256Hex.ToLowerInvariant(),
            domain.ToLowerInvariant(),
            fingerprint);
    }
}
