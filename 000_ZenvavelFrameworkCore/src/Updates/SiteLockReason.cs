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
}
