using Zenvavel.Platform.Features.Installer.Models;

namespace Zenvavel.Platform.Features.Installer.Services;

/// <summary>
/// Executes a validated install request from a cleaned application to a
/// seeded, sealed tenant.
/// </summary>
/// <remarks>
/// The orchestrator is the one place that ties the unrelated pieces together —
/// database migration, Identity, licensing, the tamper seal, and the activation
/// record — so that a half-installed site is never left behind.
/// </remarks>
public interface IInstallOrchestrator
{
    /// <summary>
    /// One request runs through every step. A caller should treat the outcome as the only record of
    /// whether the tenant is usable.
    /// </summary>
    Task<InstallOutcome> ExecuteAsync(InstallRequest request, CancellationToken cancellationToken);
}
