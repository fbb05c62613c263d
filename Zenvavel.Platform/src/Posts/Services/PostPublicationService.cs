/*
 * Governs a post's workflow status and its public footprint. ResolveTargetStatusAsync maps a form
 * intent to a target status and demands the publish permission for any move into or out of
 * Published or Scheduled. ResolveSchedule validates a Jalali local time when the target is
 * Scheduled. ApplyStatus writes status and timestamps onto the entity, and
 * ApplyScheduledPublication does the same for the scheduler's promotion.
 * SynchronizePublicStateAsync and DeactivatePublicStateAsync then upsert or deactivate the post's
 * routes and evict cache tags. The class keeps no state between calls and never saves the post, so
 * callers chain these steps and persist the entity themselves.
 */
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Services;

public sealed class PostPublicationService
{
    private readonly IPermissionChecker _permissionChecker;
    private readonly IContentRouteService _routes;
    private readonly ICacheTagInvalidator _cacheInvalidator;
    private readonly IPostTypeRegistry _postTypes;
    private readonly IClock _clock;

    public PostPublicationService(
        IPermissionChecker permissionChecker,
        IContentRouteService routes,
        ICacheTagInvalidator cacheInvalidator,
        IPostTypeRegistry postTypes,
        IClock clock)
    {
        _permissionChecker = permissionChecker;
        _routes = routes;
        _cacheInvalidator = cacheInvalidator;
        _postTypes = postTypes;
        _clock = clock;
    }

    public Task<bool> CanPublishAsync(CancellationToken cancellationToken = default) =>
        _permissionChecker.IsGrantedAsync("content.posts.publish", cancellationToken);

    public async Task<Result<PostStatus>> ResolveTargetStatusAsync(
        string? intent,
        PostStatus? currentStatus,
        PostStatus requestedStatus,
        CancellationToken cancellationToken = default)
    {
        // This check runs before the intent is examined, so an undefined requestedStatus fails
        // every intent, not only "change-status".
        if (!Enum.IsDefined(requestedStatus))
            return Result.Failure<PostStatus>(
                new Error("post.status_invalid", "وضعیت انتخاب‌شده معتبر نیست."));

        // "update" keeps the current status, but on a new post currentStatus is null, so "update"
        // falls to null and is reported as an invalid intent, like any unknown intent.
        PostStatus? target = intent switch
        {
            "update" when currentStatus is { } current => current,
            "save-draft" => PostStatus.Draft,
            "submit-review" => PostStatus.PendingReview,
            "publish" => PostStatus.Published,
            "schedule" => PostStatus.Scheduled,
            "change-status" => requestedStatus,
            _ => null
        };
        if (target is null)
            return Result.Failure<PostStatus>(
                new Error("post.intent_invalid", "عملیات ذخیره مطلب معتبر نیست."));

        // Worked cases: Draft to PendingReview needs no permission, Published to Draft does, a new
        // post (null) going to Published does, and Scheduled to Scheduled does not, even if only
        // the time changes.
        var changesWorkflow = currentStatus != target
                              && (currentStatus is PostStatus.Published or PostStatus.Scheduled
                                  || target is PostStatus.Published or PostStatus.Scheduled);
        if (changesWorkflow && !await CanPublishAsync(cancellationToken).ConfigureAwait(false))
            return Result.Failure<PostStatus>(new Error(
                "post.publish_forbidden",
                "اجازه انتشار یا تغییر وضعیت مطالب منتشرشده را ندارید."));

        return Result.Success(target.Value);
    }

    public Result<DateTimeOffset?> ResolveSchedule(
        PostStatus targetStatus,
        string? jalaliLocalValue,
        DateTimeOffset? existingSchedule)
    {
        if (targetStatus != PostStatus.Scheduled)
            return Result.Success<DateTimeOffset?>(null);

        // A blank input keeps the existing schedule; with no existing schedule the value still
        // goes to the parser.
        if (string.IsNullOrWhiteSpace(jalaliLocalValue) && existingSchedule is not null)
            return Result.Success<DateTimeOffset?>(existingSchedule);

        if (!PersianDate.TryParseLocal(jalaliLocalValue, out var scheduled))
            return Result.Failure<DateTimeOffset?>(new Error(
                "post.schedule_invalid",
                "زمان انتشار را با قالب جلالی «۱۴۰۵/۰۵/۰۱ ۱۴:۳۰» وارد کنید."));

        // The time must be strictly more than one minute ahead, so exactly now plus one minute is
        // rejected; both sides are compared as instants.
        if (scheduled <= _clock.UtcNow.AddMinutes(1))
            return Result.Failure<DateTimeOffset?>(new Error(
                "post.schedule_past",
                "زمان انتشار باید حداقل یک دقیقه بعد از زمان فعلی باشد."));
        if (scheduled > _clock.UtcNow.AddYears(10))
            return Result.Failure<DateTimeOffset?>(new Error(
                "post.schedule_too_far",
                "زمان انتشار نمی‌تواند بیش از ده سال در آینده باشد."));

        return Result.Success<DateTimeOffset?>(scheduled);
    }

    public void ApplyStatus(
        Post post,
        PostStatus status,
        DateTimeOffset? scheduledForUtc = null)
    {
        ArgumentNullException.ThrowIfNull(post);
        // PublishedOnUtc is stamped only on the transition into Published, so saving an already
        // published post keeps its original date.
        if (status == PostStatus.Published && post.Status != PostStatus.Published)
            post.PublishedOnUtc = _clock.UtcNow;
        if (status == PostStatus.Scheduled)
        {
            post.ScheduledForUtc = scheduledForUtc
                                   ?? throw new InvalidOperationException(
                                       "A scheduled post requires a publication time.");
            // Moving a post to Scheduled clears its earlier publication date.
            post.PublishedOnUtc = null;
        }
        else
        {
            // Every non-scheduled status drops any leftover schedule.
            post.ScheduledForUtc = null;
        }

        post.Status = status;
    }

    public void ApplyScheduledPublication(Post post)
    {
        ArgumentNullException.ThrowIfNull(post);
        if (post.Status != PostStatus.Scheduled)
            throw new InvalidOperationException(
                "Only scheduled posts can be published by the scheduler.");

        // The planned time, not the scheduler's actual run time, becomes the publication date; the
        // current time is used only if no plan was stored.
        post.PublishedOnUtc = post.ScheduledForUtc ?? _clock.UtcNow;
        post.ScheduledForUtc = null;
        post.Status = PostStatus.Published;
    }

    public async Task SynchronizePublicStateAsync(
        Post post,
        PostTypeDescriptor descriptor,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(descriptor);

        // Routes exist only for posts that are published and belong to a public type.
        if (post.Status == PostStatus.Published && descriptor.IsPublic)
        {
            foreach (var translation in post.Translations)
                await _routes.UpsertRouteAsync("post", post.Id, translation.Culture,
                    $"{descriptor.RoutePrefix}/{translation.Slug}", true, cancellationToken)
                    .ConfigureAwait(false);
        }
        else
        {
            // Deactivation does its own cache eviction, hence the early return.
            await DeactivatePublicStateAsync([post.Id], cancellationToken).ConfigureAwait(false);
            return;
        }

        // These tags cover the post itself, the overall and per-type listings, and the sitemap.
        await _cacheInvalidator.EvictAsync([
            $"post:{post.Id}", "posts:all", $"posts:{post.PostType}", "seo:sitemap"
        ], cancellationToken).ConfigureAwait(false);
    }

    public async Task DeactivatePublicStateAsync(
        IReadOnlyCollection<Guid> postIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(postIds);
        // Empty ids and duplicates are dropped; if nothing remains, neither routes nor cache are
        // touched.
        var ids = postIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0) return;

        await _routes.DeactivateRoutesAsync("post", ids, cancellationToken).ConfigureAwait(false);
        // Only ids are known here, not post types, so the tag of every registered post type is
        // evicted, deduplicated ordinally.
        await _cacheInvalidator.EvictAsync(ids.Select(id => $"post:{id}")
            .Concat(["posts:all", "seo:sitemap"])
            .Concat(_postTypes.All.Select(descriptor => $"posts:{descriptor.SystemName}"))
            .Distinct(StringComparer.Ordinal), cancellationToken).ConfigureAwait(false);
    }
}
