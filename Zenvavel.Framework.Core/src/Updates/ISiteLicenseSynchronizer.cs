/*
 * Applies a pushed SignedLease or synchronizes asynchronously; each reports a bool.
 */
namespace Zenvavel.Framework.Core.Updates;

public interface ISiteLicenseSynchronizer
{
    bool ApplyPushedLease(SignedLease lease);

    Task<bool> SynchronizeAsync(CancellationToken cancellationToken = default);
}
