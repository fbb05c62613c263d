using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Auditing;

/// <summary>Restarts the running site so that changes which need a restart take effect.</summary>
public interface ISiteRestartService
{
    /// <summary>Whether this host can restart the site at all.</summary>
    bool CanRestart { get; }

    /// <summary>Starts a restart, recording <paramref name="reason"/>; a failure says why it could not.</summary>
    Result Restart(string reason);
}
