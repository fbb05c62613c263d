/*
 * Signs an outgoing HTTP request with HMAC-SHA256 and adds identity headers, using the site id and
 * base64 key from the current options. Sign hashes the body, chooses a licensed domain and a
 * server fingerprint, builds the canonical payload through SiteIdentityProtocol and adds the
 * signature and headers to the request. When no domain normalizes, a shorter legacy payload is
 * signed instead, but only under three conditions. Any other missing identity throws
 * InvalidOperationException, so the request is never sent half-signed.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

public sealed class SiteRequestSigner
{
    private readonly IOptionsMonitor<UpdateOptions> _optionsMonitor;
    private readonly ISiteLockState _lockState;
    private readonly IServerFingerprintProvider _fingerprintProvider;
    private readonly ISiteLeaseStore _leaseStore;

    public SiteRequestSigner(IOptionsMonitor<UpdateOptions> optionsMonitor,
                             ISiteLockState lockState,
                             IServerFingerprintProvider fingerprintProvider,
                             ISiteLeaseStore leaseStore)
    {
        _optionsMonitor = optionsMonitor;
        _lockState = lockState;
        _fingerprintProvider = fingerprintProvider;
        _leaseStore = leaseStore;
    }

    public void Sign(HttpRequestMessage request, ReadOnlySpan<byte> bodyBytes,
                     bool allowLegacyBindingBootstrap = false)
    {
        ArgumentNullException.ThrowIfNull(request);

        var options = _optionsMonitor.CurrentValue;
        // The site id must parse as a Guid and the key must be non-blank, or signing stops here.
        if (!Guid.TryParse(options.SiteId, out var siteId) || string.IsNullOrWhiteSpace(options.SiteKey))
        {
            throw new InvalidOperationException("A registered site identity is required.");
        }

        var absolute = request.RequestUri
            ?? throw new InvalidOperationException("An absolute request URI is required before signing.");

        // One timestamp, in whole Unix seconds, goes into both the signed payload and the
        // X-Timestamp header.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The body is sent as a lowercase hex SHA-256 digest; an empty span still hashes to a
        // fixed digest.
        var bodyHashHex = Convert.ToHexString(SHA256.HashData(bodyBytes)).ToLowerInvariant();
        byte[] key;

        try
        {
            // A FormatException is rewrapped so callers see InvalidOperationException for every
            // bad-identity case.
            key = Convert.FromBase64String(options.SiteKey);
        }
        catch (FormatException exception)
        {
            throw new InvalidOperationException("The registered site key is malformed.", exception);
        }

        var storedLease = _leaseStore.Read().Lease;
        // Domain precedence: the lock state's evaluated domain, then the stored lease's, then the
        // configured SiteDomain.
        if (!SiteBinding.TryNormalizeHost(_lockState.LicensedDomain
                                          ?? storedLease?.LicensedDomain
                                          ?? options.SiteDomain,
                                          out var licensedDomain))
        {
            // The legacy path needs all three: the caller's opt-in, no configured SiteDomain, and
            // a binding migration the lease store reports as not completed.
            if (allowLegacyBindingBootstrap &&
                string.IsNullOrWhiteSpace(options.SiteDomain) &&
                !_leaseStore.HasCompletedBindingMigration)
            {
                SignLegacyBootstrap(request,
                                    key,
                                    timestamp,
                                    bodyHashHex,
                                    absolute.PathAndQuery,
                                    siteId);
                return;
            }

            throw new InvalidOperationException("The registered site has no valid licensed domain.");
        }

        var fingerprint = _lockState.LicensedServerFingerprint
                          ?? storedLease?.ServerFingerprint;
        // A known fingerprint is signed only if it starts with "FP2-" and matches this server.
        // Otherwise, for example an "FP1-" value or one bound to other hardware, the provider's
        // current fingerprint is used.
        var signedFingerprint =
            fingerprint is not null &&
            fingerprint.StartsWith(
                "FP2-",
                StringComparison.Ordinal) &&
            _fingerprintProvider.Matches(fingerprint)
                ? fingerprint
                : _fingerprintProvider.Fingerprint;

        var payload = SiteIdentityProtocol.CreateCanonicalPayload(
            siteId,
            request.Method.Method,
            absolute.PathAndQuery,
            timestamp,
            bodyHashHex,
            licensedDomain,
            signedFingerprint);
        // The domain and fingerprint in this payload are the same values sent below as
        // X-Site-Domain and X-Site-Fingerprint.
        var signature = Sign(key, payload);

        request.Headers.Add("X-Zenvavel-Protocol",
                            "2");
        request.Headers.Add("X-Site-Id", siteId.ToString("D", CultureInfo.InvariantCulture));
        request.Headers.Add("X-Site-Domain", licensedDomain);
        request.Headers.Add("X-Site-Fingerprint", signedFingerprint);
        request.Headers.Add("X-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("X-Signature", signature);
    }

    private static void SignLegacyBootstrap(HttpRequestMessage request,
                                            byte[] key,
                                            long timestamp,
                                            string bodyHashHex,
                                            string pathAndQuery,
                                            Guid siteId)
    {
        // This transport exists only for an unbound build that has not yet completed its startup bootstrap.
        var payload = $"{request.Method.Method.ToUpperInvariant()}\n" +
                      $"{pathAndQuery.ToLowerInvariant()}\n" +
                      $"{timestamp.ToString(CultureInfo.InvariantCulture)}\n" +
                      bodyHashHex;
        // No X-Zenvavel-Protocol header is added on this path.
        request.Headers.Add("X-Site-Id", siteId.ToString("D", CultureInfo.InvariantCulture));
        request.Headers.Add("X-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("X-Signature", Sign(key, payload));
    }

    /// <summary>
    /// The signature is the base64 HMAC-SHA256 of the payload's UTF-8 bytes.
    /// </summary>
    private static string Sign(byte[] key, string payload)
        => Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(payload)));
}
