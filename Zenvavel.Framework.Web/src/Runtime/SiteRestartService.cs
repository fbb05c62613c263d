using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
///     <see cref="ISiteRestartService"/> over the application restarter: a restart is possible under IIS, which
///     recycles the application, or where the updater program can bring it back.
/// </summary>
internal sealed class SiteRestartService(IApplicationRestarter restarter, UpdaterLauncher updater) : ISiteRestartService
{
    public bool CanRestart => updater.IsHostedByIis || updater.IsAvailable;

    public Result Restart(string reason) => restarter.Restart(reason);
}
