/*
 * Exposes whether the site is locked and why, with the licence facts behind that state: serial,
 * expiry, entitlements, site limit, domains and server fingerprint, plus a host check.
 */
namespace Zenvavel.Framework.Core.Updates;

public interface ISiteLockState
{
    bool IsLocked { get; }

    SiteLockReason Reason { get; }

    long Serial { get; }

    DateTime? LicenseExpiresAtUtc { get; }

    DateTime? LastVerifiedAtUtc { get; }

    IReadOnlyList<string> Entitlements { get; }

    int? LicensedSiteLimit { get; }

    string? LicensedDomain { get; }

    IReadOnlyList<string> AdditionalLicensedDomains { get; }

    string? LicensedServerFingerprint { get; }

    long BindingGeneration { get; }

    bool IsDevelopmentLicense { get; }

    bool AcceptsHost(string requestHost);

    void Refresh();
}
