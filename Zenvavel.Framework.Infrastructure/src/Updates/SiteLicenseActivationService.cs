/*
 * Runs the first licence synchronisation during host startup under a time limit and then marks the
 * startup decision as settled, whatever the outcome. Other code can poll HasSettled or await
 * WaitAsync with its own timeout. Because the work runs in StartingAsync, the host finishes this
 * check before it starts hosted services. Timeouts, cancellation and exceptions are logged rather
 * than rethrown, so a failed check never stops the host.
 */
using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Enforces an absolute deadline for the first licence decision. Timeout, a missing lease
/// and validation failures leave the site locked.
/// </summary>
internal sealed class SiteLicenseActivationService(
    IOptionsMonitor<UpdateOptions> optionsMonitor,
    ISiteLicenseSynchronizer synchronizer,
    ISiteLicenseBypass bypass,
    IHostApplicationLifetime lifetime,
    ILogger<SiteLicenseActivationService> logger) : ISiteLicenseActivation, IHostedLifecycleService
{
    /// <summary>
    /// Completes once and never faults. Running continuations asynchronously keeps waiters from
    /// resuming inline on the startup thread that settles it.
    /// </summary>
    private readonly TaskCompletionSource _settled = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    /// <inheritdoc />
    public bool HasSettled => _settled.Task.IsCompleted;

    /// <inheritdoc />
    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var settled = _settled.Task;
        if (settled.IsCompleted)
        {
            return true;
        }
        // A zero timeout acts as a non-blocking check, returning false right away when the task is
        // not yet settled.
        if (timeout == TimeSpan.Zero)
        {
            return false;
        }
        try
        {
            // On timeout or cancellation only this wait gives up; the startup work keeps running
            // and still settles the task later.
            await settled.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is TimeoutException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async Task StartingAsync(CancellationToken cancellationToken)
    {
        var options = optionsMonitor.CurrentValue;
        // The task is settled at once when the bypass is enabled, when the site is not registered,
        // or when the timeout is zero or negative.
        if (bypass.IsEnabled || !options.IsRegistered || options.StartupLicenseTimeout <= TimeSpan.Zero)
        {
            _settled.TrySetResult();
            return;
        }

        var started = Stopwatch.GetTimestamp();
        // The budget is cancelled by host shutdown, by the startup token or by the timeout,
        // whichever comes first.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.ApplicationStopping,
            cancellationToken);
        budget.CancelAfter(options.StartupLicenseTimeout);
        try
        {
            var valid = await synchronizer.SynchronizeAsync(budget.Token).ConfigureAwait(false);
            if (valid)
            {
                logger.LogInformation(
                    "Site licence validated in {Elapsed} ms; serving from a fresh lease.",
                    (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            }
            else
            {
                logger.LogWarning(
                    "Startup licence validation did not produce a lease. The site starts locked and recovers on the next heartbeat retry.");
            }
        }
        catch (OperationCanceledException)
        {
            // The budget token was cancelled, whether by the timeout, host shutdown or the startup
            // token. The message reports the configured limit, cut to whole seconds.
            logger.LogWarning(
                "Startup licence validation did not complete within {Budget} seconds. The site starts locked and recovers on the next heartbeat retry.",
                (int)options.StartupLicenseTimeout.TotalSeconds);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Startup licence validation failed. The site starts locked.");
        }
        finally
        {
            // Settling in finally means WaitAsync callers are released on success, on failure and
            // on timeout alike.
            _settled.TrySetResult();
        }
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <inheritdoc />
    public Task StartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <inheritdoc />
    public Task StoppingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <inheritdoc />
    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
