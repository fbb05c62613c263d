namespace Zenvavel.Framework.Core.Updates;

public enum SiteLeaseStatus
{
    Missing,
    Invalid,
    NullLicense,
    Valid,
}

/// <summary>What the lease store holds: a status, and the lease only when it verified.</summary>
public sealed record SiteLeaseResult(SiteLeaseStatus Status, SiteLease? Lease)
{
    public static SiteLeaseResult Missing { get; } = new(SiteLeaseStatus.Missing, null);

    public static SiteLeaseResult Invalid { get; } = new(SiteLeaseStatus.Invalid, null);
}
