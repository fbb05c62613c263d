/*
 * Immutable records carrying site identity, maintenance and license status, with the maintenance
 * record nested inside the identity record.
 */
using System;
using System.Collections.Generic;

namespace Zenvavel.Platform.Features.MobileAccess.Models
{
    /// <summary>
    /// Positional record, so equality compares every property by value.
    /// </summary>
    public sealed record MobileSiteIdentityStatus(
        string Name,
        string Tagline,
        string LogoUrl,
        string Culture,
        string Origin,
        bool IsHttps,
        string PlatformVersion,
        string SurfaceMode,
        bool IsPublicSiteEnabled,
        bool ArePanelsEnabled,
        MobileMaintenanceStatus Maintenance);

    /// <summary>
    /// Configured and effective modes are kept apart; either time may be null.
    /// </summary>
    public sealed record MobileMaintenanceStatus(
        string ConfiguredMode,
        string EffectiveMode,
        bool IsHoldingNow,
        DateTime? StartsAtUtc,
        DateTime? EndsAtUtc);

    /// <summary>
    /// ServerIdentityMatches is a nullable bool, so it can be true, false or unset.
    /// </summary>
    public sealed record MobileLicenseStatus(
        string State,
        string Label,
        bool IsLocked,
        bool IsDevelopment,
        bool IsDevelopmentBypass,
        string InstallationId,
        string LicensedDomain,
        DateTime? ExpiresAtUtc,
        DateTime? LastVerifiedAtUtc,
        long Serial,
        long BindingGeneration,
        string ServerFingerprint,
        bool? ServerIdentityMatches,
        IReadOnlyList<MobileLicenseCapability> Capabilities);
}
