/*
 * Runs a hosted loop that keeps synchronizing the site lease until it has a fresh online
 * validation, then sends a heartbeat about once an hour with the version, installed package
 * inventory and guide topics. Each heartbeat round works in its own DI scope. A round may
 * resynchronize the lease, applies the lease returned in the reply, sends a confirming second
 * heartbeat after a binding transition, and refreshes package grants. Rounds that end without
 * fresh validation retry on a jittered backoff instead of the hourly wait, and healthy rounds also
 * prune old update folders.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Guides;
using Zenvavel.Framework.Core.Updates;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Platform.Features.SystemUpdate.Services;

/// <summary>
/// While this site is connected to Zenvavelgrav, sends the inventory that
/// makes the connection visible there. Nothing is sent when the site is
/// not connected.
/// </summary>
internal sealed class UpdateHeartbeatService : BackgroundService
{
    /// <summary>
    /// Starting delay for both the startup and recovery loops; NextRetryDelay doubles it up to
    /// MaxStartupRetryInterval.
    /// </summary>
    private static readonly TimeSpan StartupRetryInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan MaxStartupRetryInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(60);
    /// <summary>
    /// How many of the newest update folders, by last write time, cleanup leaves in place.
    /// </summary>
    private const int KeepUpdateFolders = 3;

    private readonly IServiceProvider _services;
    private readonly ILogger<UpdateHeartbeatService> _logger;

    public UpdateHeartbeatService(IServiceProvider services, ILogger<UpdateHeartbeatService> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Checked once at start; with the bypass on, the method returns and no lease sync,
        // heartbeat or cleanup runs for this process.
        if (_services.GetRequiredService<ISiteLicenseBypass>().IsEnabled)
        {
            _logger.LogInformation("Update heartbeat disabled: licensing is bypassed for this Development process.");
            return;
        }

        try
        {
            var leaseStore = _services.GetRequiredService<ISiteLeaseStore>();
            var retryDelay = StartupRetryInterval;
            // Heartbeats are not attempted before the first fresh validation. Failed attempts wait
            // about 15s, 30s, 60s, 120s, 240s and 480s, then stay at 600s, each jittered.
            while (!leaseStore.HasFreshOnlineValidation)
            {
                await SynchronizeLeaseAsync(stoppingToken).ConfigureAwait(false);
                // Checked right after syncing so a successful attempt skips the pending delay.
                if (leaseStore.HasFreshOnlineValidation)
                    break;
                await Task.Delay(Jittered(retryDelay), stoppingToken).ConfigureAwait(false);
                retryDelay = NextRetryDelay(retryDelay);
            }

            // Fixed pause between the first validation and the first heartbeat.
            await Task.Delay(TimeSpan.FromSeconds(25), stoppingToken).ConfigureAwait(false);
            var recoveryDelay = StartupRetryInterval;
            while (!stoppingToken.IsCancellationRequested)
            {
                await SendAsync(stoppingToken).ConfigureAwait(false);

                // A fresh validation after the round counts as healthy. Cleanup runs, the backoff
                // resets so the next outage starts again at 15 seconds, and the loop waits the
                // full hour.
                if (leaseStore.HasFreshOnlineValidation)
                {
                    CleanUpOldUpdateFolders();
                    recoveryDelay = StartupRetryInterval;
                    await Task.Delay(HeartbeatInterval, stoppingToken).ConfigureAwait(false);
                    continue;
                }

                // Recovery starts promptly and backs off to a bounded ceiling so large
                // deployments do not fan out fixed 15-second retries during long outages.
                await Task.Delay(Jittered(recoveryDelay), stoppingToken).ConfigureAwait(false);
                recoveryDelay = NextRetryDelay(recoveryDelay);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
    }

    /// <summary>
    /// Doubles the delay, capped at 10 minutes. For example, 480s doubles to 960s and is clamped to
    /// 600s, and a value already at or above the cap returns the cap.
    /// </summary>
    private static TimeSpan NextRetryDelay(TimeSpan current)
        => current >= MaxStartupRetryInterval
            ? MaxStartupRetryInterval
            : TimeSpan.FromTicks(Math.Min(current.Ticks * 2, MaxStartupRetryInterval.Ticks));

    /// <summary>
    /// Shifts a delay by up to a quarter either way. For 15 seconds the range is 3.75 seconds,
    /// giving 11.25 to 18.75 seconds. Delays under four ticks have no range and are returned
    /// unchanged.
    /// </summary>
    private static TimeSpan Jittered(TimeSpan delay)
    {
        var range = delay.Ticks / 4;
        return range <= 0 ? delay : TimeSpan.FromTicks(delay.Ticks + System.Random.Shared.NextInt64(-range, range + 1));
    }

    /// <summary>
    /// Non-cancellation failures are only logged, so the startup loop just tries again;
    /// cancellation escapes to ExecuteAsync, which ends the service.
    /// </summary>
    private async Task SynchronizeLeaseAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ISiteLicenseSynchronizer>()
                .SynchronizeAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "Initial site lease synchronization failed.");
        }
    }

    private async Task SendAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _services.CreateScope();
            var client = scope.ServiceProvider.GetRequiredService<IUpdateServiceClient>();
            var lockState = scope.ServiceProvider.GetRequiredService<ISiteLockState>();
            // An unregistered site sends nothing and only refreshes the lock state.
            if (!client.IsRegistered)
            {
                lockState.Refresh();
                return;
            }

            var version = scope.ServiceProvider.GetRequiredService<ISystemVersionProvider>().CurrentVersion;
            var leaseStore = scope.ServiceProvider.GetRequiredService<ISiteLeaseStore>();
            // When validation is stale, the round first resynchronizes; if that returns false, no
            // heartbeat is sent.
            if (!leaseStore.HasFreshOnlineValidation &&
                !await scope.ServiceProvider.GetRequiredService<ISiteLicenseSynchronizer>()
                    .SynchronizeAsync(cancellationToken).ConfigureAwait(false))
                return;

            // Generation before this heartbeat, or 0 when no lease is stored, so an increase can
            // be detected after the reply.
            var previousGeneration = leaseStore.Read().Lease?.BindingGeneration ?? 0L;
            // The extension manager and guide catalog are optional; when either is missing, null
            // is sent for that part.
            var extension = scope.ServiceProvider.GetService<IExtensionManager>();
            var installedPackages = extension?.GetInstalledInventory();
            var guideTopics = GuideTopicReports(scope.ServiceProvider);
            var result = await client.SendHeartbeatAsync(version, installedPackages, guideTopics, cancellationToken).ConfigureAwait(false);
            // A failed send refreshes the lock state and skips lease application and the grant
            // refresh.
            if (result.IsFailure)
            {
                _logger.LogDebug("Update heartbeat not delivered: {Error}", result.Error.Message);
                lockState.Refresh();
                return;
            }

            var synchronizer = scope.ServiceProvider.GetRequiredService<ISiteLicenseSynchronizer>();
            // If the pushed lease is not applied, the confirmation heartbeat and the grant refresh
            // are both skipped.
            if (!synchronizer.ApplyPushedLease(result.Value))
                return;

            var applied = leaseStore.Read().Lease;
            // Only a binding transition whose generation rose during this round sends one more
            // heartbeat with the same data. For example, previous 0 and applied 1 sends it, but
            // applied 1 again next round does not. A failed confirmation leaves the first reply's
            // lease in place.
            if (applied is { IsBindingTransition: true } && applied.BindingGeneration > previousGeneration)
            {
                var confirmation = await client.SendHeartbeatAsync(version, installedPackages, guideTopics, cancellationToken).ConfigureAwait(false);
                if (confirmation.IsSuccess)
                    synchronizer.ApplyPushedLease(confirmation.Value);
            }

            // Its own failures are caught inside, so they never abort the round.
            await RefreshPackageGrantsAsync(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Non-cancellation errors anywhere in the round are logged at debug level.
            // ExecuteAsync then picks the next delay from the lease store.
            _logger.LogDebug(exception, "Update heartbeat failed.");
        }
    }

    private async Task RefreshPackageGrantsAsync(IServiceProvider scopedServices, CancellationToken cancellationToken)
    {
        try
        {
            // With no license client registered, no grant refresh happens.
            var client = scopedServices.GetService<IExtensionLicenseClient>();
            if (client is null)
                return;

            var refreshed = await client.RefreshAsync(cancellationToken).ConfigureAwait(false);
            // Logs only when the refreshed count is positive; a failed result is not logged.
            if (refreshed.IsSuccess && refreshed.Value > 0)
                _logger.LogDebug("{Count} package grant(s) refreshed.", refreshed.Value);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "Package grant refresh failed.");
        }
    }

    /// <summary>
    /// Maps every catalog topic to a report, turning the audience into its name. Returns null
    /// rather than an empty list when no catalog is registered.
    /// </summary>
    private static IReadOnlyList<GuideTopicReport>? GuideTopicReports(IServiceProvider services)
       => services.GetService<IGuideTopicCatalog>()?.All
            .Select(topic => new GuideTopicReport(GuideAudiences.Name(topic.Audience), topic.Key, topic.Title, topic.Owner, topic.Group))
            .ToArray();

    private void CleanUpOldUpdateFolders()
    {
        try
        {
            var usage = _services.GetRequiredService<Microsoft.Extensions.Hosting.IHostEnvironment>();
            // Targets App_Data/updates under the content root; a missing folder means nothing to
            // clean.
            var root = Path.Combine(usage.ContentRootPath, "App_Data", "updates");
            if (!Directory.Exists(root))
                return;

            // Sorts subfolders newest first and skips three. With five folders, the two oldest are
            // deleted along with their contents.
            var stale = new DirectoryInfo(root).GetDirectories()
                .OrderByDescending(directory => directory.LastWriteTimeUtc)
                .Skip(KeepUpdateFolders)
                .ToList();

            foreach (var directory in stale)
            {
                // Each deletion is tried separately, so a folder that cannot be removed is logged
                // and the rest are still deleted.
                try
                {
                    directory.Delete(recursive: true);
                    _logger.LogInformation("Removed stale update folder {Folder}.", directory.Name);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _logger.LogDebug("Stale update folder {Folder} could not be removed: {Error}", directory.Name, exception.Message);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are absorbed here; other exception types are not caught
            // by this method.
            _logger.LogDebug(exception, "Update folder cleanup failed.");
        }
    }
}
