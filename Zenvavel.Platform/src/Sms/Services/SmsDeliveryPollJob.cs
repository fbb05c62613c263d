/*
 * Finds SMS messages still marked Sent inside a look-back window, asks each message's gateway for
 * delivery reports, and writes the results back. Messages are grouped by gateway configuration,
 * then by provider message id, so one report updates every local message that shares that id.
 * Apply decides whether a report is interim or terminal, and only terminal reports move the status
 * off Sent, which drops the message from later passes. The context tracks the changes, and the job
 * saves them once at the end and then clears the cache, but only if at least one message changed.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Platform.Features.Sms.Services;

/// <summary>
/// Recurring job that polls messages sent by a gateway that supports delivery
/// status and settles the in-flight ones: terminal answers become final states,
/// and confirmed deliveries close the message as "delivered".
/// </summary>
[JobName("messaging.sms.delivery")]
[JobDisplayName("پیگیری وضعیت تحویل پیامک")]
[JobQueue("low")]
[JobRetry(Attempts = 1)]
[JobSingleton]
public sealed class SmsDeliveryPollJob(
    PlatformDbContext dbContext,
    ISettingsService settings,
    SmsProviderConfigService gateways,
    SmsBlocklistService blocklist,
    IClock clock,
    HybridCache cache,
    ILogger<SmsDeliveryPollJob> logger) : IJob
{
    /// <summary>
    /// Caps the messages loaded per run; the query takes the oldest first and settled messages
    /// leave Sent, so later runs reach newer ones.
    /// </summary>
    private const int PassLimit = 2000;

    // One provider query covers this many message ids.
    private const int BatchSize = 100;

    public async Task ExecuteAsync(IJobContext context, CancellationToken cancellationToken)
    {
        SmsSettings sms = await settings.GetAsync<SmsSettings>().ConfigureAwait(false);
        if (!sms.DeliveryTrackingEnabled)
        {
            return;
        }

        // With a window of 48 hours, a message sent 50 hours ago is no longer polled and keeps its
        // Sent status.
        DateTimeOffset since = clock.UtcNow.AddHours(-sms.DeliveryPollWindowHours);
        List<Domain.SmsMessage> pending = await dbContext.Set<Domain.SmsMessage>()
            .Where(message => message.Status == SmsMessageStatus.Sent
                && message.ProviderMessageId != null
                && message.SentOnUtc >= since
                && message.ProviderConfigId != null)
            .OrderBy(message => message.SentOnUtc)
            .Take(PassLimit)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (pending.Count == 0)
        {
            return;
        }

        int updated = 0;
        foreach (IGrouping<Guid, Domain.SmsMessage> group in pending.GroupBy(message => message.ProviderConfigId!.Value))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Result<ResolvedSmsGateway> resolved = await gateways.ResolveAsync(group.Key, cancellationToken).ConfigureAwait(false);
            if (resolved.IsFailure
                || !resolved.Value.Provider.Descriptor.Supports(SmsProviderCapabilities.DeliveryStatus))
            {
                continue;
            }

            ResolvedSmsGateway gateway = resolved.Value;
            // Several local messages can share one provider id, so each id maps to a list; ordinal
            // comparison keeps ids that differ only by case apart.
            var byProviderId = new Dictionary<string, List<Domain.SmsMessage>>(StringComparer.Ordinal);
            foreach (Domain.SmsMessage message in group)
            {
                if (!byProviderId.TryGetValue(message.ProviderMessageId!, out List<Domain.SmsMessage>? list))
                {
                    list = [];
                    byProviderId[message.ProviderMessageId!] = list;
                }

                list.Add(message);
            }

            // With 250 distinct ids this makes three provider calls, of 100, 100 and 50 ids.
            foreach (string[] chunk in byProviderId.Keys.Chunk(BatchSize))
            {
                Result<IReadOnlyList<SmsDeliveryReport>> reports = await gateway.Provider
                    .GetDeliveryReportsAsync(gateway.Settings, chunk, cancellationToken).ConfigureAwait(false);
                if (reports.IsFailure)
                {
                    logger.LogWarning(
                        "Delivery reports from gateway '{Gateway}' failed: {Error}",
                        gateway.Config.Name, reports.Error.Message);
                    // A failed call stops only the remaining chunks for this gateway; the outer
                    // loop goes on with the next gateway, and skipped messages are retried on a
                    // later run while still in the window.
                    break;
                }

                foreach (SmsDeliveryReport report in reports.Value)
                {
                    if (!byProviderId.TryGetValue(report.ProviderMessageId, out List<Domain.SmsMessage>? recipients))
                    {
                        continue;
                    }

                    foreach (Domain.SmsMessage message in recipients)
                    {
                        updated += Apply(message, report) ? 1 : 0;
                        // The recipient is recorded on the blocklist for each message with a
                        // Blocked report, whether or not Apply changed anything.
                        if (report.State == SmsDeliveryState.Blocked)
                        {
                            await blocklist.RecordGatewayBlacklistAsync(message.Recipient, cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        if (updated == 0)
        {
            return;
        }

        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Clears cached entries under the shared SMS tag, so they are rebuilt from the saved
        // state.
        await cache.RemoveByTagAsync("zenvavel-sms", cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Delivery status updated for {Count} SMS message(s).", updated);
    }

    /// <returns>True when the message's delivery record changed.</returns>
    private bool Apply(Domain.SmsMessage message, SmsDeliveryReport report)
    {
        // Relies on enum order: states below Delivered count as interim, so only the delivery
        // state and detail change and the message stays Sent to be polled again.
        if (report.State < SmsDeliveryState.Delivered)
        {
            if (message.DeliveryState == report.State)
            {
                return false;
            }

            message.DeliveryState = report.State;
            message.DeliveryDetail = Truncate(report.Detail);
            return true;
        }

        // Any state at or above Delivered is terminal and always counts as a change, even when the
        // stored state already matches.
        message.DeliveryState = report.State;
        message.DeliveryDetail = Truncate(report.Detail);
        if (report.State == SmsDeliveryState.Delivered)
        {
            message.Status = SmsMessageStatus.Delivered;
            // Falls back to the current time when the report carries no delivery timestamp.
            message.DeliveredOnUtc = report.DeliveredAtUtc ?? clock.UtcNow;
        }
        else
        {
            // The message could not be delivered; closed to "failed".
            message.Status = SmsMessageStatus.Failed;
        }

        return true;
    }

    /// <summary>
    /// Keeps at most the first 256 characters, so a 300-character detail is cut to 256; null passes
    /// through.
    /// </summary>
    private static string? Truncate(string? value)
        => value is null || value.Length <= 256 ? value : value[..256];
}
