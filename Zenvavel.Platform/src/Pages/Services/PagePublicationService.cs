/*
 * Turns editor intents into page lifecycle states and keeps the public side in step with them.
 * ResolveTargetStatusAsync picks the target status and checks the publish permission, and
 * ResolveSchedule checks a Jalali schedule time when the target is Scheduled. ApplyStatus or
 * ApplyScheduledPublication then set Status, PublishedOnUtc and ScheduledForUtc on the page passed
 * in, without saving it. PublishBuilderDocumentsAsync and SynchronizePublicStateAsync push the
 * result to the page builder, the content routes and the tagged cache.
 */
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Framework.Web.PageBuilder;
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Services;

/// <summary>
/// Orchestrates the complete publication lifecycle for a page aggregate.
/// </summary>
public sealed class PagePublicationService
{
    private readonly IPermissionChecker permissionChecker;
    private readonly IContentRouteService routes;
    private readonly ICacheTagInvalidator cacheInvalidator;
    private readonly IPageBuilderLifecycle pageBuilder;
    private readonly IClock clock;

    /// <summary>
    /// Initialises a new instance of the PagePublicationService type.
    /// </summary>
    public PagePublicationService(IPermissionChecker permissionChecker, IContentRouteService routes, ICacheTagInvalidator cacheInvalidator, IPageBuilderLifecycle pageBuilder, IClock clock)
    { this.permissionChecker = permissionChecker; this.routes = routes; this.cacheInvalidator = cacheInvalidator; this.pageBuilder = pageBuilder; this.clock = clock; }

    /// <summary>
    /// Determines whether a content manager may make a page publicly visible.
    /// </summary>
    public Task<bool> CanPublishAsync(CancellationToken cancellationToken = default) => permissionChecker.IsGrantedAsync("content.pages.publish", cancellationToken);

    /// <summary>
    /// Accepts only the editor status values and enforces the product-specific publication permission.
    /// </summary>
    public async Task<Result<PageStatus>> ResolveTargetStatusAsync(string intent, PageStatus? currentStatus, PageStatus requestedStatus, CancellationToken cancellationToken = default)
    {
        // This check runs for every intent, even those that ignore requestedStatus, so an
        // undefined enum value fails any call.
        if (!Enum.IsDefined(requestedStatus)) return Result.Failure<PageStatus>(new Error("page.status_invalid", "وضعیت انتخاب‌شده معتبر نیست."));
        // "update" keeps the current status only when one exists. For a new page (null
        // currentStatus), and for any unknown intent, the result is null.
        var target = intent switch
        {
            "update" when currentStatus is { } current => current,
            "save-draft" => PageStatus.Draft,
            "submit-review" => PageStatus.PendingReview,
            "publish" => PageStatus.Published,
            "unpublish" => PageStatus.Draft,
            "schedule" => PageStatus.Scheduled,
            "change-status" => requestedStatus,
            _ => (PageStatus?)null
        };
        if (target == null) return Result.Failure<PageStatus>(new Error("page.intent_invalid", "عملیات ذخیره برگه معتبر نیست."));
        // The permission is needed only when the status actually changes and either side is
        // Published or Scheduled. Draft→PendingReview skips the check, while Draft→Published and
        // Scheduled→Draft require it, and an "update" of a published page skips it.
        if (currentStatus != target && (currentStatus is PageStatus.Published or PageStatus.Scheduled || target is PageStatus.Published or PageStatus.Scheduled) && !await CanPublishAsync(cancellationToken).ConfigureAwait(false)) return Result.Failure<PageStatus>(new Error("page.publish_forbidden", "اجازه انتشار یا تغییر وضعیت برگه‌های منتشرشده را ندارید."));
        return Result.Success(target.Value);
    }

    /// <summary>
    /// Parses the Persian local schedule value and rejects past or implausibly far times.
    /// </summary>
    public Result<DateTimeOffset?> ResolveSchedule(PageStatus targetStatus, string? jalaliLocalValue, DateTimeOffset? existingSchedule)
    {
        // Non-scheduled targets always resolve to no schedule.
        if (targetStatus != PageStatus.Scheduled) return Result.Success<DateTimeOffset?>(null);
        // A blank input keeps the stored schedule as it is, without checking it again against the
        // current time.
        if (string.IsNullOrWhiteSpace(jalaliLocalValue) && existingSchedule is not null) return Result.Success(existingSchedule);
        // Otherwise the value must parse as a Jalali local time.
        if (!PersianDate.TryParseLocal(jalaliLocalValue, out var scheduled)) return Result.Failure<DateTimeOffset?>(new Error("page.schedule_invalid", "زمان انتشار را با قالب جلالی «۱۴۰۵/۰۵/۰۱ ۱۴:۳۰» وارد کنید."));
        // The time must be more than one minute ahead. With now at 12:00:00, 12:01:00 is rejected
        // and 12:01:01 is accepted.
        if (scheduled <= clock.UtcNow.AddMinutes(1)) return Result.Failure<DateTimeOffset?>(new Error("page.schedule_past", "زمان انتشار باید حداقل یک دقیقه بعد از زمان فعلی باشد."));
        // Exactly ten years ahead is still accepted.
        if (scheduled > clock.UtcNow.AddYears(10)) return Result.Failure<DateTimeOffset?>(new Error("page.schedule_too_far", "زمان انتشار نمی‌تواند بیش از ده سال در آینده باشد."));
        return Result.Success<DateTimeOffset?>(scheduled);
    }

    /// <summary>
    /// Applies a target lifecycle state without immediately activating it.
    /// </summary>
    public void ApplyStatus(Page page, PageStatus status, DateTimeOffset? scheduledForUtc = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        // The timestamp is set only on entering Published, so applying Published again keeps the
        // original publish time. Other statuses leave PublishedOnUtc unchanged.
        if (status == PageStatus.Published && page.Status != PageStatus.Published) page.PublishedOnUtc = clock.UtcNow;
        // Scheduling clears PublishedOnUtc. Any other status clears ScheduledForUtc.
        if (status == PageStatus.Scheduled)
        { page.ScheduledForUtc = scheduledForUtc ?? throw new InvalidOperationException("A scheduled page requires a publication time."); page.PublishedOnUtc = null; }
        else page.ScheduledForUtc = null;
        // The status is assigned last so that the comparison above still sees the old status.
        page.Status = status;
    }

    /// <summary>
    /// Promotes a scheduled page when its due time is reached.
    /// </summary>
    public void ApplyScheduledPublication(Page page)
    {
        ArgumentNullException.ThrowIfNull(page);
        if (page.Status != PageStatus.Scheduled) throw new InvalidOperationException("Only scheduled pages can be published by the scheduler.");
        // The publish time is the scheduled time, not the moment the scheduler runs. It falls back
        // to now only when no time was stored.
        page.PublishedOnUtc = page.ScheduledForUtc ?? clock.UtcNow;
        page.ScheduledForUtc = null;
        page.Status = PageStatus.Published;
    }

    /// <summary>
    /// Freezes the latest authored builder documents for every translation.
    /// </summary>
    public async Task<Result> PublishBuilderDocumentsAsync(Page page, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        foreach (var translation in page.Translations)
        {
            // The loop stops at the first failed translation, and translations already frozen are
            // not undone here.
            var result = await pageBuilder.PublishAsync(page.Id, translation.Id, cancellationToken).ConfigureAwait(false);
            if (result.IsFailure) return result;
        }
        return Result.Success();
    }

    /// <summary>
    /// Maintains published URLs and clears response/page caches for page changes.
    /// </summary>
    public async Task SynchronizePublicStateAsync(Page page, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        // Active routes are upserted only for a page that is published and not deleted. Every
        // other case goes to DeactivatePublicStateAsync, which does its own cache clearing, and
        // then returns.
        if (page.Status == PageStatus.Published && !page.IsDeleted)
            foreach (var translation in page.Translations)
                await routes.UpsertRouteAsync("page", page.Id, translation.Culture, translation.Slug, true, cancellationToken).ConfigureAwait(false);
        else { await DeactivatePublicStateAsync([page.Id], cancellationToken).ConfigureAwait(false); return; }
        await pageBuilder.InvalidatePageAsync(page.Id, cancellationToken).ConfigureAwait(false);
        // This evicts the page's own tag plus the shared listing and sitemap tags.
        await cacheInvalidator.EvictAsync([$"page:{page.Id}", "pages:all", "seo:sitemap"], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Disables public routes and reader caches for pages no longer visitor-safe.
    /// </summary>
    public async Task DeactivatePublicStateAsync(IReadOnlyCollection<Guid> pageIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pageIds);
        // Empty Guids and duplicates are dropped. If none are left, no route or cache calls are
        // made.
        var ids = pageIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0) return;
        await routes.DeactivateRoutesAsync("page", ids, cancellationToken).ConfigureAwait(false);
        foreach (var id in ids) await pageBuilder.InvalidatePageAsync(id, cancellationToken).ConfigureAwait(false);
        // Each id's tag plus the two shared tags are evicted in one call, deduplicated by ordinal
        // comparison.
        await cacheInvalidator.EvictAsync(ids.Select(id => $"page:{id}").Concat(["pages:all", "seo:sitemap"]).Distinct(StringComparer.Ordinal), cancellationToken).ConfigureAwait(false);
    }
}
