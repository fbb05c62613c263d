using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Maintenance;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
/// Admits exactly one offline operation per process. The second contender is refused outright
/// rather than queued, so the caller can retry a moment later.
/// </summary>
public sealed class OfflineOperationCoordinator
{
    private readonly object _gate = new();
    /// <summary>
    /// Null means the slot is free; any non-null value is the current holder.
    /// </summary>
    private string? _owner;

    /// <summary>Claims a slot; <c>false</c> means another operation is already running.</summary>
    public bool TryAcquire(string owner)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);
        lock (_gate)
        {
            if (_owner is not null)
            {
                return false;
            }

            _owner = owner;
            return true;
        }
    }

    /// <summary>Releases the slot, but only for its owner — never for a newer holder.</summary>
    public void Release(string owner)
    {
        lock (_gate)
        {
            // Ordinal compare: a caller whose claim failed, or a stale owner, cannot free a slot
            // held by someone else.
            if (string.Equals(_owner, owner, StringComparison.Ordinal))
            {
                _owner = null;
            }
        }
    }
}
