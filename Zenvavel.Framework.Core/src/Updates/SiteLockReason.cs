namespace Zenvavel.Framework.Core.Updates;

/// <summary>Why the site is locked; only <see cref="None"/> serves.</summary>
public enum SiteLockReason
{
    None,
    Unregistered,
    LeaseMissing,
    BindingInvalid,
    DomainMismatch,
    ServerMismatch,
    IpMismatch,
    InvalidSignature,
    LicenseExpired,
    DevelopmentLicenseOutsideDevelopment,
    /// <summary>The licence was withdrawn by the control server; the site is blocked.</summary>
    Revoked,

    // The names the status screens use for the same reasons.
    Banned = Revoked,
    Pending = LeaseMissing,
    Activating = LeaseMissing,
    Expired = LicenseExpired,
    NotRegistered = Unregistered,
    ServerFingerprintMismatch = ServerMismatch,
    ServerIpMismatch = IpMismatch,
    InstallationIdMismatch = IpMismatch,
    SignatureInvalid = InvalidSignature,
    DevelopmentLicenseInProduction = DevelopmentLicenseOutsideDevelopment,
    DevelopmentLicenseOnProduction = DevelopmentLicenseOutsideDevelopment,
}
