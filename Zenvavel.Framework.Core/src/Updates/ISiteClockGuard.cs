/*
 * Declares a trusted clock and the steps that validate or checkpoint a site lease against it.
 */
namespace Zenvavel.Framework.Core.Updates;

public interface ISiteClockGuard
{
    DateTime GetTrustedUtcNow();

    SiteIntegrityStatus ValidateLease(SiteLease lease);

    SiteCheckpointResult CheckpointLease(SiteLease lease, bool requireNewerServiceTime);

    bool Observe(DateTime nowUtc);
}
