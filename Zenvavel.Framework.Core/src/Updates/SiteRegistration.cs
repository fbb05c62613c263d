namespace Zenvavel.Framework.Core.Updates;

/// <summary>The identity and first lease the update service issues when it registers a site.</summary>
public sealed record SiteRegistration(
    Guid SiteId,
    string SiteKey,
    string SigningPublicKeyPem,
    SignedLease? Lease,
    string? Edition,
    DateTime? LicenseExpiresAtUtc,
    string? LicenseSource);
