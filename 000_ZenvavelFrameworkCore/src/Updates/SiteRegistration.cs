namespace Zenvavel.Framework.Core.Updates;

/// <summary>The identity and first lease the update service issues when it registers a site.</summary>
/// <param name="LicenseSource">Where the service took the licence from (a key, the free plan), as it reports it.</param>
public sealed record SiteRegistration(
    Guid SiteId,
    string SiteKey,
    string SigningPublicKeyPem,
    SignedLease? Lease,
    string? Edition,
    DateTime? LicenseExpiresAtUtc,
    string? LicenseSource = null);
