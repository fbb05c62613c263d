/*
 * Fixed list of entitlement keys a lease can grant.
 */
namespace Zenvavel.Framework.Core.Updates;

/// <summary>Every entitlement key a lease can grant.</summary>
public static class SiteLeaseEntitlements
{
    /// <summary>
    /// SiteLease.EffectiveEntitlements keeps only granted keys found here, in this order, so
    /// unknown keys drop out.
    /// </summary>
    public static readonly string[] All =
    [
        "plugins.browse",
        "plugins.install",
        "themes.browse",
        "themes.install",
        "extensions.sideload",
        "multisite.network",
        "multisite.domains",
    ];
}
