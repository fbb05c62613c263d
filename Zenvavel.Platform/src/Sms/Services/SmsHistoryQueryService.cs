using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Core;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Sms.Domain;
using Zenvavel.Platform.Features.Sms.Models;

namespace Zenvavel.Platform.Features.Sms.Services;

/// <summary>
/// Read-side queries the SMS admin screens bind to: the dashboard totals, the filterable
/// history page, and the per-message detail.
/// </summary>
/// <remarks>
/// All of it is read-only over the stored message history plus the template catalog.
/// History filters push down to the store; there is no per-row normalization to run
/// client-side, so every query stays a single translated statement.
/// </remarks>
public sealed class SmsHistoryQueryService
{
    public const int PageSize = 50;

    public const int ExportLimit = 50000;

    private const int SmallResultLimit = 200;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly HybridCacheEntryOptions ShortLived = new()
    {
        Expiration = TimeSpan.FromSeconds(60),
        LocalCacheExpiration = TimeSpan.FromSeconds(60),
    };

    private readonly PlatformDbContext db;
    private readonly ISmsTemplateRegistry templates;
    private readonly ISmsRecipientDirectory recipients;
    private readonly IClock clock;
    private readonly HybridCache cache;

    public SmsHistoryQueryService(
        PlatformDbContext dbContext,
        ISmsTemplateRegistry templates,
        ISmsRecipientDirectory recipients,
        IClock clock,
        HybridCache cache)
    {
        db = dbContext;
        this.templates = templates;
        this.recipients = recipients;
        this.clock = clock;
        this.cache = cache;
    }

    /// <summary>
    /// Per-status counts of the messages a query selects, ignoring its status filter.
    /// </summary>
    /// <remarks>
    /// The counts span the *other* filters (gateway, template, search, date), so they stay
    /// put when a status is picked instead of collapsing to the result count.
    /// </remarks>
    public async Task<IReadOnlyDictionary<int, int>> GetStatusCountsAsync(
        SmsHistoryQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // includeStatus is false so the chosen status does not narrow its own counts. Statuses
        // with no matching rows are absent from the dictionary rather than present with zero.
        var counts = await Apply(db.Set<SmsMessage>().AsNoTracking(), query, includeStatus: false)
            .GroupBy(message => message.Status)
            .Select(group => new { group.Key, Count = group.Count() })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Keys are the numeric values of SmsMessageStatus, not the enum itself.
        return counts.ToDictionary(entry => (int)entry.Key, entry => entry.Count);
    }

    /// <summary>
    /// One page of history, newest first.
    /// </summary>
    /// <remarks>
    /// When the caller already knows the (filtered) total and it is small enough, the
    /// whole result set is streamed once and sliced in memory instead of issuing a
    /// page query against the store.
    /// </remarks>
    public async Task<IReadOnlyList<SmsHistoryListItem>> GetPageAsync(
        SmsHistoryQuery query,
        int knownTotal,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Page numbers below 1 are treated as page 1, so the Skip offset is never negative. Page 3
        // skips (3 - 1) * 50 = 100 rows.
        var page = Math.Max(1, query.Page);
        var source = Apply(
            db.Set<SmsMessage>().AsNoTracking(),
            query,
            includeStatus: true)
            .OrderByDescending(message => message.CreatedOnUtc);

        // Only taken when the caller's total is known and at most SmallResultLimit (200): the
        // whole filtered set is read once and the page is cut in memory. A knownTotal of zero or
        // below, or one above 200, falls through to the paged store query.
        if (knownTotal > 0 && knownTotal <= SmallResultLimit)
        {
            // Initial capacity is knownTotal plus a little headroom for rows added since the total
            // was taken, and never more than SmallResultLimit; for example knownTotal 190 gives
            // 198 and knownTotal 195 gives 200.
            var buffer = new List<SmsHistoryListItem>(Math.Min(knownTotal + 8, SmallResultLimit));
            await foreach (var row in Project(source).AsAsyncEnumerable().WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                buffer.Add(row);
                // The buffer stops at SmallResultLimit even if knownTotal was stale and more rows
                // now match, so this path never holds more than 200 items. With PageSize 50 that
                // covers pages 1 to 4; a later page slices past the buffer and returns an empty
                // list.
                if (buffer.Count >= SmallResultLimit)
                {
                    break;
                }
            }
            var window = new List<SmsHistoryListItem>();
            window.AddRange(buffer.Skip((page - 1) * PageSize).Take(PageSize));
            return window;
        }
        return await Project(source)
            .Skip((page - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The filtered result set, newest first, for the CSV export.
    /// </summary>
    /// <remarks>
    /// Capped rather than unbounded: a history grows without a limit, so streaming the
    /// whole table out as one in-memory list is how an export becomes a memory problem.
    /// </remarks>
    public async Task<IReadOnlyList<SmsHistoryListItem>> ExportAsync(
        SmsHistoryQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        return await Project(Apply(db.Set<SmsMessage>().AsNoTracking(), query, includeStatus: true)
            .OrderByDescending(message => message.CreatedOnUtc))
            .Take(ExportLimit)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SmsHistoryListItem>> GetRecentAsync(
        int take,
        CancellationToken cancellationToken = default) =>
        await Project(db.Set<SmsMessage>().AsNoTracking()
            .OrderByDescending(message => message.CreatedOnUtc))
            .Take(Math.Clamp(take, 1, PageSize))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// A single stored message, or <see langword="null"/> when it is no longer stored.
    /// </summary>
    /// <remarks>
    /// A missing row is an ordinary outcome rather than an error: a link left over from an
    /// older period may name a message that has since been removed.
    /// </remarks>
    public async Task<SmsMessageDetail?> GetDetailAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        var message = await db.Set<SmsMessage>().AsNoTracking()
            .FirstOrDefaultAsync(row => row.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (message is null)
        {
            return null;
        }

        // The gateway name is looked up only when the message records a ProviderConfigId. A
        // configuration that has since been removed yields null here and falls back to ProviderId,
        // then to a dash.
        var gatewayName = message.ProviderConfigId is { } gatewayId
            ? await db.Set<SmsProviderConfig>().AsNoTracking()
                .Where(config => config.Id == gatewayId)
                .Select(config => config.Name)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false)
            : null;

        // Keyed off ProviderConfigId, the gateway that sent it, which is what drove the driver.
        var gateway = gatewayName ?? message.ProviderId ?? "—";

        string? userDisplayName = null;
        // Messages without a UserId skip the directory lookup; an unknown user leaves the display
        // name null instead of failing the detail view.
        if (message.UserId is { } userId)
        {
            var profile = await recipients.FindAsync(userId, cancellationToken).ConfigureAwait(false);
            userDisplayName = profile?.DisplayName;
        }

        // A retired template resolves to nothing rather than failing the whole detail view.
        var descriptor = string.IsNullOrEmpty(message.TemplateCode)
            ? null
            : templates.Find(message.TemplateCode);

        return new SmsMessageDetail
        {
            Summary = ToItem(message),
            GatewayName = gateway,
            ProviderTemplateId = message.ProviderTemplateId,
            BatchId = message.BatchId,
            ErrorCode = message.ErrorCode,
            DeliveryDetail = message.DeliveryDetail,
            UserId = message.UserId,
            UserDisplayName = userDisplayName,
            RelatedType = message.RelatedType,
            RelatedId = message.RelatedId,
            DedupeKey = message.DedupeKey,
            Parameters = ReadParameters(message.ParametersJson),
            Descriptor = descriptor,
        };
    }

    /// <summary>
    /// Totals across the admin surface's headline cards.
    /// </summary>
    /// <remarks>
    /// Each window's status mix and cost is one aggregate query rather than a separate
    /// count per status. The figures are cached briefly and shared across operators.
    /// </remarks>
    public async Task<SmsDashboardStats> GetDashboardStatsAsync(
        CancellationToken cancellationToken = default) =>
        await cache.GetOrCreateAsync(
            "sms:dashboard",
            this,
            static (service, ct) => new ValueTask<SmsDashboardStats>(service.BuildDashboardStatsAsync(ct)),
            ShortLived,
            tags: ["zenvavel-sms"],
            cancellationToken: cancellationToken)
            .ConfigureAwait(false);

    private async Task<SmsDashboardStats> BuildDashboardStatsAsync(CancellationToken cancellationToken)
    {
        // One clock reading anchors every window, so the day, week and chart ranges line up with
        // each other. The day and week windows are rolling 24 hours and 7 days back from now, not
        // calendar days.
        var now = clock.UtcNow;
        var dayStart = now.AddDays(-1);
        var weekStart = now.AddDays(-7);

        var today = await Aggregate(db.Set<SmsMessage>().AsNoTracking()
                .Where(message => message.CreatedOnUtc >= dayStart))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var week = await Aggregate(db.Set<SmsMessage>().AsNoTracking()
                .Where(message => message.CreatedOnUtc >= weekStart))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Queued and scheduled counts are not bounded by date; they cover every row that is still
        // pending or scheduled.
        var active = await Aggregate(db.Set<SmsMessage>().AsNoTracking()
                .Where(message => message.Status == SmsMessageStatus.Pending
                    || message.Status == SmsMessageStatus.Scheduled))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // The volume chart is bounded to the last fourteen days, grouped by the calendar
        // day the row was created.
        var chartStart = now.Date.AddDays(-13);
        var chart = await db.Set<SmsMessage>().AsNoTracking()
            .Where(message => message.CreatedOnUtc >= chartStart)
            .GroupBy(message => new
            {
                message.CreatedOnUtc.Year,
                message.CreatedOnUtc.Month,
                message.CreatedOnUtc.Day,
            })
            .Select(group => new
            {
                group.Key.Year,
                group.Key.Month,
                group.Key.Day,
                Sent = group.Count(m => m.Status == SmsMessageStatus.Sent
                    || m.Status == SmsMessageStatus.Delivered
                    || m.Status == SmsMessageStatus.Undelivered),
                Failed = group.Count(m => m.Status == SmsMessageStatus.Failed),
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Grouping on a constant turns count and oldest date into a single aggregate row. An empty
        // table returns no row, so the totals below fall back to zero and a null oldest date.
        var window = await db.Set<SmsMessage>().AsNoTracking()
            .GroupBy(_ => 1)
            .Select(group => new { Count = group.Count(), Oldest = group.Min(m => m.CreatedOnUtc) })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // The delivery rate uses only outcomes that are resolved: delivered / (delivered +
        // undelivered). Messages still in Sent are left out, so 90 delivered and 10 undelivered
        // give 90 percent no matter how many are still in flight.
        var delivered = Count(week, SmsMessageStatus.Delivered);
        var undelivered = Count(week, SmsMessageStatus.Undelivered);
        var resolved = delivered + undelivered;
        return new SmsDashboardStats
        {
            SentToday = Count(today, SmsMessageStatus.Sent)
                + Count(today, SmsMessageStatus.Delivered)
                + Count(today, SmsMessageStatus.Undelivered),
            DeliveredToday = Count(today, SmsMessageStatus.Delivered),
            FailedToday = Count(today, SmsMessageStatus.Failed),
            QueuedNow = Count(active, SmsMessageStatus.Pending),
            ScheduledNow = Count(active, SmsMessageStatus.Scheduled),
            SentLastWeek = Count(week, SmsMessageStatus.Sent) + delivered
                + undelivered,
            FailedLastWeek = Count(week, SmsMessageStatus.Failed),
            CostToday = today.Sum(entry => entry.Cost),
            CostLastWeek = week.Sum(entry => entry.Cost),
            TotalStored = window?.Count ?? 0,
            OldestUtc = window?.Oldest,
            DeliveryRatePercent = resolved == 0
                ? 0
                : (int)Math.Round(delivered * 100.0 / resolved),
            Daily = [.. chart
                .Select(entry => new SmsDailyCount(
                    new DateOnly(entry.Year, entry.Month, entry.Day),
                    entry.Sent,
                    entry.Failed))
                .OrderBy(entry => entry.Day)],
        };
    }

    /// <summary>
    /// One window's status mix and summed cost, in a single aggregate.
    /// </summary>
    private static IQueryable<StatusAggregate> Aggregate(IQueryable<SmsMessage> messages) =>
        messages
            .GroupBy(message => message.Status)
            .Select(group => new StatusAggregate(
                group.Key,
                group.Count(),
                group.Sum(message => message.Cost ?? 0m)));

    /// <summary>
    /// A linear scan is enough because each aggregate list holds at most one entry per status. A
    /// status with no rows counts as zero.
    /// </summary>
    private static int Count(IReadOnlyList<StatusAggregate> aggregates, SmsMessageStatus status)
    {
        foreach (var entry in aggregates)
        {
            if (entry.Status == status)
            {
                return entry.Count;
            }
        }

        return 0;
    }

    private sealed record StatusAggregate(SmsMessageStatus Status, int Count, decimal Cost);

    /// <summary>
    /// Shapes stored messages for the lists without materialising the parameter values,
    /// which the list view does not need.
    /// </summary>
    private static IQueryable<SmsHistoryListItem> Project(IQueryable<SmsMessage> query) =>
        query.Select(message => new SmsHistoryListItem
        {
            Id = message.Id,
            CreatedOnUtc = message.CreatedOnUtc,
            Recipient = message.Recipient,
            TemplateCode = message.TemplateCode,
            Text = message.Text,
            Status = message.Status,
            Priority = message.Priority,
            DeliveryState = message.DeliveryState,
            ProviderConfigId = message.ProviderConfigId,
            ProviderMessageId = message.ProviderMessageId,
            Cost = message.Cost,
            ScheduledForUtc = message.ScheduledForUtc,
            SentOnUtc = message.SentOnUtc,
            DeliveredOnUtc = message.DeliveredOnUtc,
            Attempts = message.Attempts,
            ErrorMessage = message.ErrorMessage,
        });

    private static SmsHistoryListItem ToItem(SmsMessage message) => new()
    {
        Id = message.Id,
        CreatedOnUtc = message.CreatedOnUtc,
        Recipient = message.Recipient,
        TemplateCode = message.TemplateCode,
        Text = message.Text,
        Status = message.Status,
        Priority = message.Priority,
        DeliveryState = message.DeliveryState,
        ProviderConfigId = message.ProviderConfigId,
        ProviderMessageId = message.ProviderMessageId,
        Cost = message.Cost,
        ScheduledForUtc = message.ScheduledForUtc,
        SentOnUtc = message.SentOnUtc,
        DeliveredOnUtc = message.DeliveredOnUtc,
        Attempts = message.Attempts,
        ErrorMessage = message.ErrorMessage,
    };

    private static IQueryable<SmsMessage> Apply(
        IQueryable<SmsMessage> query,
        SmsHistoryQuery filter,
        bool includeStatus)
    {
        // The status filter can be switched off so GetStatusCountsAsync can reuse the remaining
        // filters unchanged.
        if (includeStatus && filter.Status is { } status)
        {
            query = query.Where(message => message.Status == status);
        }

        if (filter.ProviderConfigId is { } gatewayId)
        {
            query = query.Where(message => message.ProviderConfigId == gatewayId);
        }

        if (!string.IsNullOrWhiteSpace(filter.TemplateCode))
        {
            // The filter values are copied into locals so the lambdas capture a plain string and
            // not the filter object.
            var code = filter.TemplateCode;
            query = query.Where(message => message.TemplateCode == code);
        }

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            var search = filter.Search;
            // The null checks keep Text, ProviderMessageId and RelatedId safe to call Contains on.
            // Recipient is not checked, so it is always treated as present.
            query = query.Where(message =>
                message.Recipient.Contains(search)
                || (message.Text != null && message.Text.Contains(search))
                || (message.ProviderMessageId != null && message.ProviderMessageId.Contains(search))
                || (message.RelatedId != null && message.RelatedId.Contains(search)));
        }

        if (filter.FromUtc is { } from)
        {
            query = query.Where(message => message.CreatedOnUtc >= from);
        }

        // The range is half-open: FromUtc is inclusive and ToUtc is exclusive, so consecutive
        // ranges do not count the same row twice.
        if (filter.ToUtc is { } to)
        {
            query = query.Where(message => message.CreatedOnUtc < to);
        }

        return query;
    }

    /// <summary>
    /// The read side is deliberately lenient: a malformed blob is treated as no parameters
    /// rather than failing the whole screen over an old row.
    /// </summary>
    private static IReadOnlyList<SmsParameterValue> ReadParameters(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            // A JSON literal null deserializes to null and is turned into an empty list, just like
            // blank input.
            return JsonSerializer.Deserialize<List<SmsParameterValue>>(json, Json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
