/*
 * Answers capability checks from the entitlement list held in the site lock state, matching names
 * exactly and case-sensitively.
 */
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>Evaluates materialised licence entitlements for application-level checks.</summary>
public sealed class SiteEntitlements : ISiteEntitlements
{
    private const int SingleSite = 1;

    private readonly ISiteLockState _state;

    public SiteEntitlements(ISiteLockState lockState) => _state = lockState;

    public bool IsKnown => _state.Reason == SiteLockReason.None;

    public IReadOnlyList<string> Granted => _state.Entitlements;

    /// <summary>
    /// Without "multisite.network" the limit is 1. With it, the licensed limit is raised to at
    /// least 1 (so 0 gives 1), and int.MaxValue applies when no limit is set.
    /// </summary>
    public int SiteLimit
    {
        get
        {
            if (!Has("multisite.network"))
                return SingleSite;

            return _state.LicensedSiteLimit is { } limit ? Math.Max(SingleSite, limit) : int.MaxValue;
        }
    }

    public bool Has(string capability)
        => !string.IsNullOrEmpty(capability) && Granted.Contains(capability, StringComparer.Ordinal);
}
