namespace Zenvavel.Framework.Core.Updates;

/// <summary>
/// Section <c>Zenvavel:Updates</c>: the site identity issued by the update service and where that
/// service lives. The identity fields are written only from the service's registration answer.
/// </summary>
public sealed class UpdateOptions
{
    /// <summary>The update service origin; no address is assumed when it is blank.</summary>
    public string? ServiceUrl { get; set; }

    public string? SiteId { get; set; }

    /// <summary>Base64 of the 32-byte HMAC key issued with <see cref="SiteId"/>.</summary>
    public string? SiteKey { get; set; }

    public string? SiteDomain { get; set; }

    public string? SigningPublicKey { get; set; }

    public string? ProductCode { get; set; }

    /// <summary>The release channel this site follows.</summary>
    public string Channel { get; set; } = "stable";

    /// <summary>The external updater program, absolute or relative to the content root.</summary>
    public string UpdaterPath { get; set; } = "Zenvavel.Updater.exe";

    /// <summary>How long startup waits for the service's lease before serving locked.</summary>
    public TimeSpan StartupLicenseTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>A service address is set to an absolute http(s) URL.</summary>
    public bool IsConfigured =>
        Uri.TryCreate(ServiceUrl?.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// True once the service has issued this site an identity: a site id, a 32-byte site key and the
    /// service's signing key. It is computed, never assigned.
    /// </summary>
    public bool IsRegistered =>
        Guid.TryParse(SiteId, out var id) && id != Guid.Empty && HasSiteKey() && !string.IsNullOrWhiteSpace(SigningPublicKey);

    private bool HasSiteKey()
    {
        if (string.IsNullOrWhiteSpace(SiteKey))
        {
            return false;
        }
        Span<byte> buffer = stackalloc byte[64];
        return Convert.TryFromBase64String(SiteKey, buffer, out var written) && written == 32;
    }
}
