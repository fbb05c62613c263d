using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Infrastructure.Sms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Services;

/// <summary>
/// The path from a form to a list of pending <see cref="SmsMessage"/> rows and then to
/// the jobs that send them — kept apart so every caller creates campaigns identically.
///
/// <para>The important property is that <strong>nothing here blocks the request</strong>:
/// creating a campaign streams every recipient, resolves it, records the rows and then
/// hands the work to the worker. A campaign to ten recipients and one to fifty thousand
/// go through exactly the same code; the difference is just how many batches the
/// <c>sms</c> queue contains.</para>
///
/// <para>Recipients from a <strong>segment</strong> are resolved as the campaign is
/// created rather than when sending — "users who joined last week" should mean the
/// week <em>in which</em> the text was sent, not whenever a worker got round to it.</para>
///
/// <para>Preview text is rendered at creation time (duplicated onto each message) for
/// the same reason: a later template edit should not silently change what a dispatched
/// message says.</para>
/// </summary>
public sealed class SmsCampaignService(
    PlatformDbContext dbContext,
    ISettingsService settings,
    ISmsTemplateRegistry templates,
    ISmsAudienceRegistry audiences,
    ISmsRecipientDirectory recipients,
    SmsTemplateMappingService mappings,
    SmsBlocklistService blocklist,
    IJobService jobs,
    IClock clock,
    HybridCache cache,
    ILogger<SmsCampaignService> logger)
{
    /// <summary>A hard ceiling on one campaign, independent of the configured quota.</summary>
    public const int MaxRecipients = 50_000;

    /// <summary>Web defaults for the JSON stored on campaigns and messages.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Creates and schedules a campaign. Returns its id as soon as the messages are
    /// recorded; sending proceeds in the background.
    /// </summary>
    public async Task<Result<Guid>> CreateAsync(
        SmsCampaignRequest request,
        Guid? startedByUserId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var options = await settings.GetAsync<SmsSettings>(cancellationToken).ConfigureAwait(false);
        if (!options.IsEnabled)
        {
            return Result.Failure<Guid>(SmsErrors.Disabled);
        }

        var validation = await ValidateAsync(request, options, cancellationToken).ConfigureAwait(false);
        if (validation.IsFailure)
        {
            return Result.Failure<Guid>(validation.Error);
        }

        var campaign = new SmsCampaign
        {
            Name = request.Name.Trim(),
            Mode = request.Mode,
            Status = SmsCampaignStatus.Preparing,
            TemplateCode = request.TemplateCode,
            ParametersJson = request.Parameters.Count == 0
                ? null
                : JsonSerializer.Serialize(request.Parameters, Json),
            Text = request.Text?.Trim(),
            ProviderConfigId = request.ProviderConfigId,
            Priority = request.Priority,
            ScheduledForUtc = request.SendAtUtc is { } sendAt && sendAt > clock.UtcNow ? request.SendAtUtc : null,
            StartedByUserId = startedByUserId,
            AudienceSummary = DescribeAudience(request),
        };

        dbContext.Set<SmsCampaign>().Add(campaign);
        // The campaign is saved before any recipient is read, so it has an id for every message's
        // CampaignId and the catch below has a row to mark as failed.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            await FillAsync(campaign, request, options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogError(exception, "Preparing SMS campaign {CampaignId} failed.", campaign.Id);
            foreach (var entry in dbContext.ChangeTracker.Entries<SmsMessage>().Where(entry => entry.State == EntityState.Added).ToList())
            {
                entry.State = EntityState.Detached;
            }
            campaign.Status = SmsCampaignStatus.Failed;
            campaign.ErrorMessage = SmsProviderConfigService.Truncate(exception.Message, 1000);
            campaign.CompletedOnUtc = clock.UtcNow;
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return Result.Failure<Guid>(new Error(
                "sms.campaign_failed",
                "آماده\u200Cسازی کمپین ناموفق بود."));
        }

        // Clears every cached entry tagged "zenvavel-sms" so lists and dashboards show the new
        // campaign without waiting for expiry.
        await cache.RemoveByTagAsync("zenvavel-sms", cancellationToken).ConfigureAwait(false);

        // An empty campaign is still stored, as Canceled with its rejection tally, but the caller
        // gets NoRecipients rather than an id.
        return campaign.TotalRecipients == 0
            ? Result.Failure<Guid>(SmsErrors.NoRecipients)
            : Result.Success(campaign.Id);
    }

    /// <summary>
    /// Checks everything that can fail without touching the number list, so a long form
    /// is not accepted only to be rejected at the end.
    /// </summary>
    private async Task<Result> ValidateAsync(
        SmsCampaignRequest request,
        SmsSettings options,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return Result.Failure(new Error("sms.campaign_name", "نام کمپین را وارد کنید."));
        }

        if (request.Mode == SmsCampaignMode.FreeText)
        {
            if (!options.AllowFreeTextSend)
            {
                return Result.Failure(new Error(
                    "sms.free_text_disabled",
                    "ارسال متن آزاد در تنظیمات پیامک فعال نیست. خط خدماتی معمولاً متن دلخواه را نمی\u200Cپذیرد."));
            }

            return string.IsNullOrWhiteSpace(request.Text)
                ? Result.Failure(SmsErrors.NoContent)
                : Result.Success();
        }

        var descriptor = templates.Find(request.TemplateCode ?? string.Empty);
        if (descriptor is null)
        {
            return Result.Failure(SmsErrors.TemplateUnknown(request.TemplateCode ?? "—"));
        }

        if (!(await mappings.ListMappedCodesAsync(cancellationToken).ConfigureAwait(false)).Contains(descriptor.Code))
        {
            return Result.Failure(SmsErrors.TemplateNotMapped(descriptor.Code));
        }

        // Required parameters are only enforced on the form when there is no file — a
        // file row can supply them itself.
        var missing = descriptor.Parameters
            .Where(parameter => parameter.Required
                && !request.Parameters.Any(value => string.Equals(value.Name, parameter.Name, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(value.Text)))
            .Select(parameter => parameter.Label)
            .ToList();

        // Missing required parameters are ignored whenever a file is attached, even if some file
        // rows leave them empty.
        if (missing.Count > 0 && request.FileRows.Count == 0)
        {
            return Result.Failure(new Error(
                "sms.parameters_missing",
                "این پارامترها لازم\u200Cاند: " + string.Join("، ", missing)));
        }

        return Result.Success();
    }

    /// <summary>
    /// Resolves recipients and writes the message rows. The body is split into pages
    /// here too, because a segment can produce far more rows than fit in one save.
    /// </summary>
    private async Task FillAsync(
        SmsCampaign campaign,
        SmsCampaignRequest request,
        SmsSettings options,
        CancellationToken cancellationToken)
    {
        var descriptor = campaign.TemplateCode is { Length: > 0 } code ? templates.Find(code) : null;
        // This preview uses only the shared form parameters. Rows whose file supplies its own
        // values render their own preview in BuildMessage.
        var preview = BuildPreview(descriptor?.SampleText ?? campaign.Text, request.Parameters);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var rejected = new Dictionary<string, int>(StringComparer.Ordinal);
        var batch = new List<SmsMessage>(options.CampaignBatchSize);
        // The configured size is kept between 50 and 5000 rows per save. For example, 20 becomes
        // 50 and 10000 becomes 5000.
        var batchSize = Math.Clamp(options.CampaignBatchSize, 50, 5000);
        var total = 0;

        await foreach (var candidate in StreamRecipientsAsync(request, cancellationToken).ConfigureAwait(false))
        {
            // Only rows already committed count toward the ceiling. The first candidate past it is
            // tallied once as over_limit, and the rest of the stream is never read.
            if (total >= MaxRecipients)
            {
                Count(rejected, "over_limit");
                break;
            }

            if (!SmsPhoneNumbers.TryNormalize(candidate.Number, out var number, options.DefaultCountryCode))
            {
                Count(rejected, "invalid_number");
                continue;
            }

            // Duplicates are detected on the normalised international form, so the same number
            // typed in different ways from different sources is sent only once. The first
            // occurrence wins, along with its file parameters.
            if (!seen.Add(number.International))
            {
                Count(rejected, "duplicate");
                continue;
            }

            batch.Add(BuildMessage(campaign, descriptor, request, candidate, number, preview));
            if (batch.Count >= batchSize)
            {
                // Committing returns the count left after opted-out numbers are removed, so total
                // only ever reflects rows actually written.
                total += await CommitAsync(campaign, batch, options, rejected, cancellationToken).ConfigureAwait(false);
                batch.Clear();
            }
        }

        if (batch.Count > 0)
        {
            total += await CommitAsync(campaign, batch, options, rejected, cancellationToken).ConfigureAwait(false);
        }

        campaign.TotalRecipients = total;
        campaign.RejectedCount = rejected.Values.Sum();
        campaign.RejectedSummary = rejected.Count == 0 ? null : JsonSerializer.Serialize(rejected, Json);
        // When nothing survived, the campaign ends at once as Canceled instead of sitting in
        // Queued with no messages.
        campaign.Status = total == 0 ? SmsCampaignStatus.Canceled : SmsCampaignStatus.Queued;
        campaign.StartedOnUtc = clock.UtcNow;
        if (total == 0)
        {
            campaign.ErrorMessage = "هیچ شمارهٔ معتبری برای ارسال پیدا نشد.";
            campaign.CompletedOnUtc = clock.UtcNow;
        }

        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Persists one page of messages and enqueues the corresponding jobs right after
    /// the save — a row committed without its job would sit at 0 % until something noticed.
    /// </summary>
    private async Task<int> CommitAsync(
        SmsCampaign campaign,
        List<SmsMessage> batch,
        SmsSettings options,
        Dictionary<string, int> rejected,
        CancellationToken cancellationToken)
    {
        // Anyone in this campaign who has since asked to stop — checked once per page,
        // so the cost equals the save that follows.
        var blocked = await blocklist
            .FindBlockedAsync(batch.Select(message => message.Recipient).ToList(), cancellationToken)
            .ConfigureAwait(false);
        if (blocked.Count > 0)
        {
            // The tally adds the number of blocked recipients found on this page, and those rows
            // are dropped before the save, so they never get an id or a job.
            batch.RemoveAll(message => blocked.Contains(message.Recipient));
            rejected["opted_out"] = rejected.GetValueOrDefault("opted_out") + blocked.Count;
        }

        // A page made up entirely of opted-out numbers writes nothing and queues nothing.
        if (batch.Count == 0)
        {
            return 0;
        }

        dbContext.Set<SmsMessage>().AddRange(batch);
        // Jobs are created only after this save succeeds, so a worker never receives an id for a
        // row that was not written.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var queue = SmsPriorities.ToQueue(campaign.Priority);
        var ids = batch.Select(message => message.Id).ToList();

        // Template mode queues one job per message. Free-text mode queues jobs that each carry a
        // group of ids.
        if (campaign.Mode == SmsCampaignMode.Template)
        {
            foreach (var id in ids)
            {
                Enqueue(campaign, new SendSmsJobArgs(id), queue);
            }
        }
        else
        {
            // Whole batches per job, so throughput is limited by the provider and the
            // queue's worker count rather than by one enqueue per number.
            var size = Math.Clamp(options.BulkBatchSize, 1, 1000);
            // BulkBatchSize is kept between 1 and 1000. For example, 5000 ids with a size of 200
            // give 25 jobs.
            foreach (var group in ids.Chunk(size))
            {
                Enqueue(campaign, new SendSmsBatchJobArgs(group), queue);
            }
        }

        // Detach what is committed so the next page starts from a clean context.
        foreach (var message in batch)
        {
            // Without detaching, a 50,000-recipient campaign would keep every message tracked, and
            // each later SaveChanges would scan all of them.
            dbContext.Entry(message).State = EntityState.Detached;
        }

        return batch.Count;
    }

    private void Enqueue(SmsCampaign campaign, object args, string queue)
    {
        try
        {
            // A scheduled campaign hands its time to the job service. Otherwise the job goes
            // straight to the priority queue. Any other argument type is silently ignored.
            switch (args)
            {
                case SendSmsJobArgs single when campaign.ScheduledForUtc is { } at1:
                    jobs.ScheduleAt<SendSmsJob, SendSmsJobArgs>(single, at1, queue);
                    break;
                case SendSmsJobArgs single:
                    jobs.Enqueue<SendSmsJob, SendSmsJobArgs>(single, queue);
                    break;
                case SendSmsBatchJobArgs bulk when campaign.ScheduledForUtc is { } at2:
                    jobs.ScheduleAt<SendSmsBatchJob, SendSmsBatchJobArgs>(bulk, at2, queue);
                    break;
                case SendSmsBatchJobArgs bulk:
                    jobs.Enqueue<SendSmsBatchJob, SendSmsBatchJobArgs>(bulk, queue);
                    break;
            }
        }
        catch (Exception exception)
        {
            // The rows are committed; one job that failed to enqueue must not abort the
            // rest of the campaign.
            logger.LogError(exception, "A batch of campaign {CampaignId} was recorded but could not be queued.", campaign.Id);
        }
    }

    private SmsMessage BuildMessage(
        SmsCampaign campaign,
        SmsTemplateDescriptor? descriptor,
        SmsCampaignRequest request,
        RecipientCandidate candidate,
        SmsPhoneNumber number,
        string? preview)
    {
        // File values win over the shared form values for the same parameter name, so a
        // spreadsheet can both carry common parameters and override the odd one.
        var parameters = request.Parameters;
        if (candidate.Parameters.Count > 0)
        {
            // The comparison ignores case, so "Name" in the file replaces "name" from the form
            // instead of producing both.
            var merged = new Dictionary<string, SmsParameterValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in request.Parameters)
            {
                merged[value.Name] = value;
            }

            foreach (var value in candidate.Parameters)
            {
                merged[value.Name] = value;
            }

            // Only rows with their own file values pay for the merge. Everything else shares the
            // request's list.
            parameters = merged.Values.ToArray();
        }

        if (descriptor is not null)
        {
            // The provider's order, or the file values land in the wrong blanks.
            parameters = SmsParameters.Order(parameters, descriptor);
        }

        return new SmsMessage
        {
            Recipient = number.International,
            TemplateCode = campaign.TemplateCode,
            ParametersJson = parameters.Count == 0
                ? null
                : SmsProviderConfigService.Truncate(JsonSerializer.Serialize(parameters, Json), 2000),
            Text = campaign.Mode == SmsCampaignMode.FreeText
                ? campaign.Text
                : candidate.Parameters.Count > 0
                    // A file row can change the arguments, so the preview cached on the
                    // campaign — built from the shared ones only — would be wrong here.
                    ? SmsProviderConfigService.Truncate(BuildPreview(descriptor?.SampleText, parameters) ?? string.Empty, 1000)
                    : preview,
            Priority = campaign.Priority,
            Status = campaign.ScheduledForUtc is null ? SmsMessageStatus.Pending : SmsMessageStatus.Scheduled,
            ScheduledForUtc = campaign.ScheduledForUtc,
            CreatedOnUtc = clock.UtcNow,
            CampaignId = campaign.Id,
            UserId = candidate.UserId,
            SentByUserId = campaign.StartedByUserId,
            ProviderConfigId = campaign.ProviderConfigId,
        };
    }

    /// <summary>
    /// A recipient candidate before it has been normalised or resolved. Named so the
    /// stream is self-documenting, and immutable because it crosses an <c>await</c>.
    /// </summary>
    private sealed record RecipientCandidate(string Number, Guid? UserId, IReadOnlyList<SmsParameterValue> Parameters);

    /// <summary>
    /// Every recipient as a candidate, from all the sources combined — manual input, the
    /// file, chosen users and segments. Segment members are streamed rather than held
    /// in full.
    /// </summary>
    private async IAsyncEnumerable<RecipientCandidate> StreamRecipientsAsync(
        SmsCampaignRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Sources are read in a fixed order: typed numbers, file rows, chosen users, then
        // segments. Because the first copy of a number wins deduplication, a file row's parameters
        // take precedence over the same number arriving from a segment.
        foreach (var number in request.ManualNumbers)
        {
            yield return new RecipientCandidate(number, null, []);
        }

        foreach (var row in request.FileRows)
        {
            yield return new RecipientCandidate(row.Recipient, null, row.Parameters);
        }

        if (request.UserIds.Count > 0)
        {
            // Chosen users without a phone number are skipped without being tallied as rejected.
            foreach (var profile in (await recipients.FindManyAsync(request.UserIds, cancellationToken).ConfigureAwait(false)).Values)
            {
                if (!string.IsNullOrEmpty(profile.PhoneNumber))
                {
                    yield return new RecipientCandidate(profile.PhoneNumber!, profile.UserId, []);
                }
            }
        }

        foreach (var key in request.SegmentKeys)
        {
            var provider = audiences.Find(key);
            // An unknown segment key contributes nobody and raises no error.
            if (provider is null)
            {
                continue;
            }

            // Members are pulled one at a time, so a large segment is never held in memory as a
            // whole.
            await foreach (var profile in provider.ResolveAsync(key, cancellationToken).ConfigureAwait(false))
            {
                if (!string.IsNullOrEmpty(profile.PhoneNumber))
                {
                    yield return new RecipientCandidate(profile.PhoneNumber!, profile.UserId, []);
                }
            }
        }
    }

    /// <summary>Latest campaigns for the campaigns page and the dashboard.</summary>
    public async Task<IReadOnlyList<SmsCampaign>> ListAsync(int take, CancellationToken cancellationToken)
        => await dbContext.Set<SmsCampaign>()
            .AsNoTracking()
            .OrderByDescending(campaign => campaign.CreatedOnUtc)
            .Take(Math.Clamp(take, 1, 200))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

    public async Task<SmsCampaign?> FindAsync(Guid id, CancellationToken cancellationToken)
        => await dbContext.Set<SmsCampaign>()
            .AsNoTracking()
            .FirstOrDefaultAsync(campaign => campaign.Id == id, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Progress counts for one campaign, read with <c>GROUP BY</c> rather than loading
    /// its messages — a 50,000-row campaign must not have to materialise them to answer.
    /// </summary>
    public async Task<SmsCampaignProgress?> GetProgressAsync(Guid id, CancellationToken cancellationToken)
    {
        // This is loaded with tracking because the status may be written back below.
        var campaign = await dbContext.Set<SmsCampaign>()
            .FirstOrDefaultAsync(row => row.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (campaign is null)
        {
            return null;
        }

        var rows = await dbContext.Set<SmsMessage>()
            .AsNoTracking()
            .Where(message => message.CampaignId == id)
            .GroupBy(message => message.Status)
            .Select(group => new { group.Key, Count = group.Count() })
            .ToDictionaryAsync(entry => entry.Key, entry => entry.Count, cancellationToken)
            .ConfigureAwait(false);

        // Pending, Scheduled and Sending all count as pending; Failed and Undelivered together
        // count as failed.
        var queued = rows.GetValueOrDefault(SmsMessageStatus.Pending)
            + rows.GetValueOrDefault(SmsMessageStatus.Scheduled)
            + rows.GetValueOrDefault(SmsMessageStatus.Sending);
        var sent = rows.GetValueOrDefault(SmsMessageStatus.Sent);
        var failed = rows.GetValueOrDefault(SmsMessageStatus.Failed)
            + rows.GetValueOrDefault(SmsMessageStatus.Undelivered);
        var delivered = rows.GetValueOrDefault(SmsMessageStatus.Delivered);
        var canceled = rows.GetValueOrDefault(SmsMessageStatus.Canceled);

        // While a campaign is still active its status follows its messages: pending work
        // with some progress is processing, pending work without any is queued, and
        // nothing pending means the campaign is complete.
        if (campaign.Status is SmsCampaignStatus.Preparing or SmsCampaignStatus.Queued or SmsCampaignStatus.Running)
        {
            // Pending work with any outcome gives Running, and pending work with none gives
            // Queued. No pending work at all gives Completed, including a campaign still in
            // Preparing that has no messages yet.
            var derived = queued > 0
                ? sent + failed + delivered > 0 ? SmsCampaignStatus.Running : SmsCampaignStatus.Queued
                : SmsCampaignStatus.Completed;
            if (derived != campaign.Status)
            {
                campaign.Status = derived;
                // Moving back out of Completed clears the completion time, so it is set only while
                // the derived status is Completed.
                campaign.CompletedOnUtc = derived == SmsCampaignStatus.Completed ? clock.UtcNow : null;
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // Canceled messages are reported but do not influence the derived status.
        return new SmsCampaignProgress(
            campaign.Id,
            campaign.Status,
            campaign.TotalRecipients,
            queued,
            sent,
            failed,
            delivered,
            canceled);
    }

    /// <summary>
    /// Stops everything this campaign has not sent: its pending messages (queued or
    /// scheduled) become canceled. Returns how many messages were stopped.
    /// </summary>
    public async Task<Result<int>> CancelAsync(Guid id, CancellationToken cancellationToken)
    {
        var campaign = await dbContext.Set<SmsCampaign>()
            .FirstOrDefaultAsync(row => row.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (campaign is null)
        {
            return Result.Failure<int>(new Error("sms.campaign_missing", "کمپین پیدا نشد."));
        }

        // Finished campaigns are refused, so cancelling twice reports an error rather than zero
        // stopped messages.
        if (campaign.Status is SmsCampaignStatus.Completed or SmsCampaignStatus.Failed or SmsCampaignStatus.Canceled)
        {
            return Result.Failure<int>(new Error("sms.campaign_finished", "این کمپین تمام شده است و چیزی برای لغو ندارد."));
        }

        // This runs as a single UPDATE statement without loading rows. Messages already in Sending
        // are not touched, and jobs that were already queued remain in the queue.
        var stopped = await dbContext.Set<SmsMessage>()
            .Where(message => message.CampaignId == id
                && (message.Status == SmsMessageStatus.Pending
                    || message.Status == SmsMessageStatus.Scheduled))
            .ExecuteUpdateAsync(setters => setters.SetProperty(message => message.Status, SmsMessageStatus.Canceled), cancellationToken)
            .ConfigureAwait(false);

        // The campaign is marked Canceled even when no message was pending. GetProgressAsync never
        // re-derives a Canceled campaign.
        campaign.Status = SmsCampaignStatus.Canceled;
        campaign.CompletedOnUtc = clock.UtcNow;
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await cache.RemoveByTagAsync("zenvavel-sms", cancellationToken).ConfigureAwait(false);

        return Result.Success(stopped);
    }

    /// <summary>Adds to a rejected-recipients tally, creating the entry on first use.</summary>
    private static void Count(Dictionary<string, int> counters, string reason)
        => counters[reason] = counters.GetValueOrDefault(reason) + 1;

    /// <summary>
    /// Renders the template text with the given parameters so a campaign's preview shows
    /// what its recipients receive. Placeholders without a value stay as they are.
    /// </summary>
    private static string? BuildPreview(string? sample, IReadOnlyList<SmsParameterValue> parameters)
    {
        // With no sample text there is nothing to render, so messages store a null preview.
        if (string.IsNullOrWhiteSpace(sample))
        {
            return null;
        }

        var text = new System.Text.StringBuilder(sample);
        foreach (var value in parameters)
        {
            // Placeholders have the form {Name} and match case-sensitively. Each value is
            // substituted wherever its placeholder appears, and placeholders without a value stay
            // in the text.
            text.Replace("{" + value.Name + "}", value.Text);
        }

        return text.ToString();
    }

    private static string DescribeAudience(SmsCampaignRequest request)
    {
        var parts = new List<string>();
        if (request.ManualNumbers.Count > 0)
        {
            parts.Add($"{request.ManualNumbers.Count} شمارهٔ دستی");
        }

        if (request.UserIds.Count > 0)
        {
            parts.Add($"{request.UserIds.Count} کاربر انتخاب\u200Cشده");
        }

        if (request.SegmentKeys.Count > 0)
        {
            parts.Add($"{request.SegmentKeys.Count} گروه");
        }

        if (request.FileRows.Count > 0)
        {
            parts.Add($"{request.FileRows.Count} ردیف از فایل");
        }

        // The summary records how many entries each source had as submitted, before any number was
        // validated or deduplicated.
        return parts.Count > 0 ? string.Join("، ", parts) : "—";
    }
}
