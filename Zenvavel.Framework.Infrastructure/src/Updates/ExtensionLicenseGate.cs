using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Answers "may this site use that optional extension". Modules that do not require a licence, and
/// developer-signed modules, are never gated. With the site licence bypass enabled nothing is gated.
/// Otherwise the cached grant for the extension decides:
///   * nothing cached                     → refused ("license_required");
///   * a grant past its expiry            → refused ("expired");
///   * a grant that is no longer usable   → refused ("stale");
///   * anything else                      → granted.
/// </summary>
public sealed class ExtensionLicenseGate : IExtensionLicenseGate
{
    private readonly ISiteExtensionGrantStore _store;
    private readonly ISiteLicenseBypass _bypass;
    private readonly TimeProvider _timeProvider;

    public ExtensionLicenseGate(
        ISiteExtensionGrantStore store,
        ISiteLicenseBypass bypass,
        TimeProvider timeProvider)
    {
        _store = store;
        _bypass = bypass;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Distribution defaults to DeveloperSigned, so a caller that omits it gets NotRequired for
    /// every tier.
    /// </summary>
    public ExtensionGrantState Evaluate(
        ExtensionKind kind,
        string packageId,
        ModuleLicenseTier tier,
        ModuleDistribution distribution = ModuleDistribution.DeveloperSigned)
    {
        // Only the LicenseRequired tier is gated. Every other tier returns before distribution,
        // bypass or store are consulted.
        if (tier != ModuleLicenseTier.LicenseRequired)
        {
            return ExtensionGrantState.NotRequired;
        }

        // Developer-signed modules never consult the grant store, and this is checked before the bypass.
        if (ModuleDistributions.IsDeveloperSigned(distribution))
        {
            return ExtensionGrantState.NotRequired;
        }

        // Development bypass: the grant does not gate anything.
        if (_bypass.IsEnabled)
        {
            return ExtensionGrantState.NotRequired;
        }

        // The store is read only after all three early exits.
        ExtensionGrant? grant = _store.Find(kind, packageId);
        if (grant is null)
        {
            return ExtensionGrantState.Refused("license_required");
        }

        // Read once, so the expiry and usability checks judge the same instant.
        DateTime now = _timeProvider.GetUtcNow().UtcDateTime;

        // An already-expired grant is refused with its own reason.
        if (grant.ExpiresAtUtc is { } expires && expires <= now)
        {
            return ExtensionGrantState.Refused("expired", grant);
        }

        // An expiry equal to now was already refused as expired. A grant with no expiry reaches
        // here directly.
        if (!grant.IsUsable(now))
        {
            // Every other case where the grant can no longer be used reads as one class of refusal.
            return ExtensionGrantState.Refused("stale", grant);
        }

        return ExtensionGrantState.Granted(grant);
    }
}
