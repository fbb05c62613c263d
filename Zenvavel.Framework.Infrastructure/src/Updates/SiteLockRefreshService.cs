using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Re-evaluates the site lock on a fixed timer.
///
/// The decision lives in <see cref="ISiteLockState"/> and is only recomputed when
/// <see cref="ISiteLockState.Refresh"/> is called. This service calls it on a
/// schedule, so a licence that lapses or a lease that ages out takes effect
/// within one <see cref="SiteLockState.RecheckInterval"/>.
/// </summary>
internal sealed class SiteLockRefreshService(ISiteLockState lockState,
                                             ILogger<SiteLockRefreshService> logger) : BackgroundService
{
    /// <summary>
    /// Refresh runs synchronously inside the loop, so ticks never overlap.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Once straight away, so a host that restarts after a deactivation is not
        // left unlocked for the remainder of a five-minute interval.
        Tick();

        try
        {
            // If Tick overruns one or more periods, PeriodicTimer signals once rather than
            // queueing a tick for each missed period.
            using var timer = new PeriodicTimer(SiteLockState.RecheckInterval);
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                Tick();
            }
        }
        catch (OperationCanceledException)
        {
            // Host shutdown: the loop ends by cancellation rather than by returning.
        }
    }

    private void Tick()
    {
        try
        {
            // A throwing Evaluate never reaches Publish in SiteLockState, so the published
            // snapshot is untouched; catching here keeps the timer loop alive.
            lockState.Refresh();
        }
        catch (Exception exception)
        {
            // Keep the last decision and try again on the next tick.
            logger.LogWarning(exception,
                              "Scheduled site-lock re-evaluation failed; the previous decision stands.");
        }
    }
}
