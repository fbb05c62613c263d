/*
 * Bundles one mobile site status snapshot, covering identity, license, service, server, health,
 * modules and issues, stamped with its UTC generation time.
 */
namespace Zenvavel.Platform.Features.MobileAccess.Models;

public sealed record MobileSiteStatusModel(
    DateTimeOffset GeneratedAtUtc,
    MobileSiteIdentityStatus Site,
    MobileLicenseStatus License,
    MobileControlPlaneStatus Service,
    MobileServerStatus Server,
    MobileHealthStatus Health,
    MobileModuleStatus Modules,
    IReadOnlyList<MobileStatusIssue> Issues);
