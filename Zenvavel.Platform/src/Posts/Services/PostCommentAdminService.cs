/*
 * Serves the admin moderation screen for public comments across several content types. GetAsync
 * reads one culture's filtered, paged list, attaches each row's content title and URL through the
 * public comment service, and adds per-status totals. SetStatusesAsync and DeletePermanentlyAsync
 * validate a batch of ids, change or remove those comments, invalidate each affected content item
 * through the public service, and then write an activity entry. PurgeAsync bulk-deletes all
 * comments of given content items without loading them into the context.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Models;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>پردازش دیدگاه‌های عمومی محتواهای گوناگون در پایگاه مدیریت.</summary>
public sealed class PostCommentAdminService : IContentCommentPurger
{
    /// <summary>
    /// Fixed page size for GetAsync: page N skips (N-1)*30 rows, so page 3 starts at the 61st row.
    /// </summary>
    private const int PageSize = 30;
    /// <summary>
    /// Upper bound on distinct non-empty ids per bulk status change or permanent delete.
    /// </summary>
    private const int MaxBulk = 200;
    private readonly PlatformDbContext _db;
    private readonly ICultureContext _cultures;
    /// <summary>
    /// Used for content-type normalization, target lookup and per-content invalidation after
    /// writes.
    /// </summary>
    private readonly PostCommentService _public;
    private readonly IActivityLogger _activity;
    private readonly IClock _clock;
    private readonly ICurrentUser _currentUser;

    public PostCommentAdminService(
        PlatformDbContext dbContext,
        ICultureContext cultureContext,
        PostCommentService publicComments,
        IActivityLogger activityLogger,
        IClock clock,
        ICurrentUser currentUser)
    {
        _db = dbContext;
        _cultures = cultureContext;
        _public = publicComments;
        _activity = activityLogger;
        _clock = clock;
        _currentUser = currentUser;
    }

    /// <summary>خواندن یک صفحه فهرست دیدگاه‌ها.</summary>
    public async Task<PostCommentsAdminModel> GetAsync(
        string? search,
        string? status,
        int requestedPage,
        string? requestedCulture = null,
        string? contentType = null,
        CancellationToken cancellationToken = default)
    {
        var normalizedStatus = NormalizeStatus(status);
        // "all" means no status filter; every other value NormalizeStatus can return is one of the
        // four names ParseStatus accepts, so it cannot throw here.
        PostCommentStatus? statusValue = normalizedStatus == "all" ? null : ParseStatus(normalizedStatus);
        var term = search?.Trim();
        // The term is capped at 100 characters; a whitespace-only search trims to empty, and the
        // query then skips text matching entirely.
        if (term?.Length > 100) term = term[..100];
        var typeFilter = string.IsNullOrWhiteSpace(contentType) ? null : _public.NormalizeContentType(contentType);
        var culture = ResolveCulture(requestedCulture);
        var query = _db.Set<PostComment>().AsNoTracking().Where(comment =>
            comment.Culture == culture
            && (statusValue == null || comment.Status == statusValue.Value)
            && (typeFilter == null || comment.ContentType == typeFilter)
            && (string.IsNullOrEmpty(term)
                || comment.AuthorName.Contains(term)
                || (comment.AuthorEmail != null && comment.AuthorEmail.Contains(term))
                || comment.Body.Contains(term)));
        // The total reflects every filter, including search and status, and is counted before the
        // page is clamped.
        var total = await query.CountAsync(cancellationToken).ConfigureAwait(false);
        // Zero or negative pages become 1; the upper bound keeps Skip finite (99,999 * 30 =
        // 2,999,970). A page past the end returns no items but still reports the total.
        var page = Math.Clamp(requestedPage, 1, 100_000);
        // Id breaks ties between equal timestamps so rows keep a stable order across pages.
        var rows = await query.OrderByDescending(comment => comment.CreatedOnUtc).ThenByDescending(comment => comment.Id)
            .Skip((page - 1) * PageSize).Take(PageSize)
            .Select(comment => new AdminProjection(
                comment.Id, comment.ContentType, comment.ContentId, comment.ParentId, comment.AuthorName, comment.AuthorEmail,
                comment.AuthorWebsite, comment.Body, comment.Status, comment.CreatedOnUtc, comment.RowVersion))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var targets = new Dictionary<Guid, ContentCommentTarget>();
        // Rows are grouped by type case-insensitively, giving one FindTargetsAsync call per type
        // on this page; results merge into one dictionary keyed by content id, so a later group's
        // target with the same id overwrites an earlier one.
        foreach (var group in rows.GroupBy(row => row.ContentType, StringComparer.OrdinalIgnoreCase))
        {
            var found = await _public.FindTargetsAsync(
                group.Key,
                group.Select(row => row.ContentId).ToList(),
                culture,
                cancellationToken).ConfigureAwait(false);
            foreach (var target in found) targets[target.Key] = target.Value;
        }
        // Counts filter only by culture and content type, not by search or status, so each status
        // tab shows its full total; grouping on a constant yields one aggregate row, and an empty
        // set yields null, replaced by zeros.
        var counts = await _db.Set<PostComment>().AsNoTracking().Where(comment =>
                comment.Culture == culture
                && (typeFilter == null || comment.ContentType == typeFilter))
            .GroupBy(_ => 1)
            .Select(group => new PostCommentCounts(
                group.Count(),
                group.Count(item => item.Status == PostCommentStatus.Pending),
                group.Count(item => item.Status == PostCommentStatus.Approved),
                group.Count(item => item.Status == PostCommentStatus.Spam),
                group.Count(item => item.Status == PostCommentStatus.Trash)))
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false) ?? new PostCommentCounts(0, 0, 0, 0, 0);
        return new PostCommentsAdminModel
        {
            Languages = _cultures.Languages.Select(language => new PostTranslationTab(
                language.Code, language.NativeName, true, string.Equals(language.Code, culture, StringComparison.OrdinalIgnoreCase))).ToList(),
            EditCulture = culture,
            ContentType = typeFilter,
            Search = term,
            Status = normalizedStatus,
            Page = page,
            PageSize = PageSize,
            TotalCount = total,
            Counts = counts,
            Items = rows.Select(row =>
            {
                // A content id with no target leaves target null, so the title falls back to the
                // placeholder text and the URL to "#".
                targets.TryGetValue(row.ContentId, out var target);
                return new PostCommentAdminItem(
                row.Id, row.ContentType, row.ContentId, string.IsNullOrWhiteSpace(target?.Title) ? "(بدون عنوان)" : target.Title, target?.PublicUrl ?? "#", row.ParentId, row.AuthorName, row.AuthorEmail,
                row.AuthorWebsite, row.Body, row.Status, row.CreatedOnUtc, row.RowVersion);
            }).ToList()
        };
    }

    /// <summary>
    /// Returns the configured language's own code casing for a case-insensitive match; blank or
    /// unknown codes fall back to the default language.
    /// </summary>
    private string ResolveCulture(string? requestedCulture)
    {
        if (!string.IsNullOrWhiteSpace(requestedCulture))
        {
            var language = _cultures.Languages.FirstOrDefault(item => string.Equals(item.Code, requestedCulture, StringComparison.OrdinalIgnoreCase));
            if (language is not null) return language.Code;
        }
        return _cultures.DefaultLanguage.Code;
    }

    /// <summary>تغییر وضعیت یک دیدگاه.</summary>
    public Task<Result> SetStatusAsync(Guid id, PostCommentStatus status, CancellationToken cancellationToken = default)
        => SetStatusesAsync([id], status, cancellationToken);

    /// <summary>تغییر وضعیت گروهی دیدگاه‌ها.</summary>
    public async Task<Result> SetStatusesAsync(
        IReadOnlyCollection<Guid> ids,
        PostCommentStatus status,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Rejects integers cast to the enum that name no member, before any database access.
        if (!Enum.IsDefined(status))
            return Result.Failure(new Error("comment.status_invalid", "وضعیت دیدگاه معتبر نیست."));
        // Empty Guids are dropped and duplicates collapsed, so [a, a, Guid.Empty] counts as one
        // id.
        var distinct = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (distinct.Count is 0 or > MaxBulk)
            return Result.Failure(new Error("comment.bulk_limit", $"بین ۱ تا {MaxBulk} دیدگاه انتخاب کنید."));
        var comments = await _db.Set<PostComment>().Where(comment => distinct.Contains(comment.Id))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // All-or-nothing: if any requested id is missing, no comment is changed.
        if (comments.Count != distinct.Count) return Result.Failure(new Error("comment.not_found", "یک یا چند دیدگاه پیدا نشد."));
        var now = _clock.UtcNow;
        foreach (var comment in comments)
        {
            comment.Status = status;
            comment.ModifiedOnUtc = now;
            // Moderation time and moderator are kept only for Approved or Spam; moving a comment
            // to Pending or Trash clears both.
            comment.ModeratedOnUtc = status is PostCommentStatus.Approved or PostCommentStatus.Spam ? now : null;
            comment.ModeratedById = status is PostCommentStatus.Approved or PostCommentStatus.Spam ? _currentUser.UserId : null;
        }
        // Invalidation and logging run only after the save succeeds; if it throws, neither
        // happens.
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Each distinct content item is invalidated once, however many of its comments changed.
        foreach (var target in comments.Select(item => (item.ContentType, item.ContentId)).Distinct())
            await _public.InvalidateAsync(target.ContentType, target.ContentId, cancellationToken).ConfigureAwait(false);
        // The action name comes from the lower-cased enum name, so Approved logs
        // "post_comment.approved", with the ids joined by commas.
        await _activity.LogAsync($"post_comment.{status.ToString().ToLowerInvariant()}", nameof(PostComment), string.Join(',', distinct), null, cancellationToken);
        return Result.Success();
    }

    /// <summary>حذف دائمی فقط دیدگاه‌های زباله‌دان یا اسپم.</summary>
    public async Task<Result> DeletePermanentlyAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var distinct = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (distinct.Count is 0 or > MaxBulk)
            return Result.Failure(new Error("comment.bulk_limit", $"بین ۱ تا {MaxBulk} دیدگاه انتخاب کنید."));
        var comments = await _db.Set<PostComment>().Where(comment => distinct.Contains(comment.Id))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (comments.Count != distinct.Count) return Result.Failure(new Error("comment.not_found", "یک یا چند دیدگاه پیدا نشد."));
        // A single comment in any status other than Trash or Spam rejects the whole batch.
        if (comments.Any(comment => comment.Status is not (PostCommentStatus.Trash or PostCommentStatus.Spam)))
            return Result.Failure(new Error("comment.delete_forbidden", "حذف دائمی فقط برای دیدگاه‌های زباله‌دان یا جفنگ مجاز است."));
        // Targets are captured before the entities are removed, so they can still be invalidated
        // afterwards.
        var targets = comments.Select(item => (item.ContentType, item.ContentId)).Distinct().ToList();
        // Clear outside descendants before removing the batch.
        await _db.Set<PostComment>()
            .Where(comment => comment.ParentId != null && distinct.Contains(comment.ParentId.Value) && !distinct.Contains(comment.Id))
            .ExecuteUpdateAsync(setters => setters.SetProperty(comment => comment.ParentId, static _ => null), cancellationToken)
            .ConfigureAwait(false);
        // The preceding ExecuteUpdateAsync has already run against the database, outside this
        // SaveChanges; replies outside the batch now have no parent, while replies inside the
        // batch are removed with it.
        _db.RemoveRange(comments);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var target in targets)
            await _public.InvalidateAsync(target.ContentType, target.ContentId, cancellationToken).ConfigureAwait(false);
        await _activity.LogAsync("post_comment.deleted", nameof(PostComment), string.Join(',', distinct), null, cancellationToken);
        return Result.Success();
    }

    /// <summary>حذف دائمی با عملیات گروهی بدون بارگذاری عنصرها.</summary>
    public async Task<int> PurgeAsync(string contentType, IReadOnlyCollection<Guid> contentIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(contentIds);
        // Same filtering as the batch methods; an empty result returns 0 without touching the
        // database.
        var ids = contentIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0) return 0;
        var type = _public.NormalizeContentType(contentType);
        // Parent links are nulled on every matching comment first, so that when the delete runs,
        // no comment in the set still points at another one.
        await _db.Set<PostComment>().Where(comment => comment.ContentType == type && ids.Contains(comment.ContentId))
            .ExecuteUpdateAsync(setters => setters.SetProperty(comment => comment.ParentId, static _ => null), cancellationToken)
            .ConfigureAwait(false);
        // Returns the number of deleted rows; unlike the batch methods, this does no invalidation
        // or activity logging.
        return await _db.Set<PostComment>().Where(comment => comment.ContentType == type && ids.Contains(comment.ContentId))
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Trims and lower-cases the input, so " Spam " becomes "spam"; null or any unknown value
    /// becomes "all".
    /// </summary>
    private static string NormalizeStatus(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "pending" => "pending",
        "approved" => "approved",
        "spam" => "spam",
        "trash" => "trash",
        _ => "all"
    };

    /// <summary>
    /// Accepts only the four status names and throws for anything else, including "all", so callers
    /// must handle "all" first.
    /// </summary>
    private static PostCommentStatus ParseStatus(string status) => status switch
    {
        "pending" => PostCommentStatus.Pending,
        "approved" => PostCommentStatus.Approved,
        "spam" => PostCommentStatus.Spam,
        "trash" => PostCommentStatus.Trash,
        _ => throw new ArgumentOutOfRangeException(nameof(status))
    };

    /// <summary>
    /// Carries only the columns the admin list needs, including RowVersion, which is passed through
    /// unchanged to each item.
    /// </summary>
    private sealed record AdminProjection(
        Guid Id, string ContentType, Guid ContentId, Guid? ParentId, string AuthorName, string? AuthorEmail,
        string? AuthorWebsite, string Body, PostCommentStatus Status, DateTimeOffset CreatedOnUtc, byte[] RowVersion);
}
