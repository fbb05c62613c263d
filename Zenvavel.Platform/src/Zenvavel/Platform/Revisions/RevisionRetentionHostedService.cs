/*
 * Runs a background loop that waits a fixed startup delay and then repeatedly reads the revision
 * retention policy in a fresh DI scope, asking each site's revision store to purge when auto-purge
 * is enabled. PurgeAsync returns the wait before the next pass: the configured interval clamped to
 * 1–168 hours, or 24 hours after a failed pass. Cancelling the stopping token ends the loop
 * quietly, while any other exception is logged and the loop keeps going.
 */
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Revisions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Platform.Revisions;

/// <summary>
/// Periodic enforcement of <see cref="RevisionSettings"/> retention: per site it purges revisions beyond the
/// configured policy. Runs only while <see cref="RevisionSettings.AutoPurgeEnabled"/> is on; the interval is
/// itself a policy setting.
/// </summary>
internal sealed class RevisionRetentionHostedService : BackgroundService
{
    /// <summary>
    /// The first pass runs three minutes after the service starts rather than immediately.
    /// </summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(3);

    private readonly IServiceScopeFactory scopeFactory;
    private readonly ISiteScopeFactory siteScopes;
    private readonly ILogger<RevisionRetentionHostedService> logger;

    /// <summary>Initializes the hosted service.</summary>
    public RevisionRetentionHostedService(
        IServiceScopeFactory scopeFactory, ISiteScopeFactory siteScopes, ILogger<RevisionRetentionHostedService> logger)
    {
        this.scopeFactory = scopeFactory;
        this.siteScopes = siteScopes;
        this.logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Both delays throw OperationCanceledException when the token is cancelled, which the
            // catch below turns into a normal exit.
            await Task.Delay(InitialDelay, stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                // The wait is recomputed after every pass, so a changed PurgeIntervalHours applies
                // from the next wait; setting 6 makes the following wait six hours.
                var next = await this.PurgeAsync(stoppingToken).ConfigureAwait(false);
                await Task.Delay(next, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Host shutdown.
        }
    }

    private async Task<TimeSpan> PurgeAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A new scope per pass lets the singleton hosted service resolve the scoped settings
            // service, and disposing it ends the pass's dependencies.
            using var scope = this.scopeFactory.CreateScope();
            var policy = await scope.ServiceProvider.GetRequiredService<ISettingsService>()
                .GetAsync<RevisionSettings>(cancellationToken).ConfigureAwait(false);
            if (policy.AutoPurgeEnabled)
            {
                await this.siteScopes.ForEachSiteAsync(
                    async (services, token) =>
                    {
                        var store = services.GetRequiredService<IContentRevisionStore>();
                        // A MaxAgeDays of zero or less is passed as null, so 0 becomes null and 30
                        // stays 30, while KeepLast is passed unchanged.
                        var purged = await store.PurgeAsync(
                            new RevisionPurgeOptions { KeepLast = policy.KeepLastRevisions, MaxAgeDays = policy.MaxAgeDays <= 0 ? null : policy.MaxAgeDays },
                            token).ConfigureAwait(false);
                        // Passes that remove nothing write no log entry.
                        if (purged > 0)
                        {
                            this.logger.LogInformation(
                                "Revision retention removed {Count} obsolete revisions.", purged);
                        }
                    },
                    cancellationToken).ConfigureAwait(false);
            }

            // The interval is returned even when auto-purge is off, so the policy is re-read on
            // that cadence; 0 becomes 1 hour, 500 becomes 168 hours and 12 stays 12.
            return TimeSpan.FromHours(Math.Clamp(policy.PurgeIntervalHours, 1, 168));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this token is rethrown; other OperationCanceledExceptions fall
            // through to the general catch and are logged.
            throw;
        }
#pragma warning disable CA1031 // never let a retention pass break the host
        catch (Exception exception)
        {
            this.logger.LogError(exception, "Revision retention pass failed.");
            // After a failure the next pass runs in 24 hours, whatever interval is configured.
            return TimeSpan.FromHours(24);
        }
#pragma warning restore CA1031
    }
}
