/*
 * Applies admin changes to posts outside the full editor: a quick edit of one translation, bulk
 * trash, restore and permanent delete, and emptying the trash. Expected problems come back as a
 * Result failure with a code and message rather than an exception. Quick edit and permanent
 * deletion run in one database transaction covering the post rows, public state, taxonomy
 * relations and revision histories. Events go to the event publisher only after the work is saved
 * or committed. Trashed posts are reached by lifting the "SoftDelete" query filter and selecting
 * rows with IsDeleted set.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Events;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Models;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>
/// مدیریت عملیات سریع مطالب: ویرایش سبک، عمل‌های دسته‌ای و تخلیهٔ سطل زباله.
/// </summary>
public sealed class PostAdminCommandService(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    IPostTypeRegistry postTypes,
    PostAuthorService authors,
    PostSlugService slugs,
    PostPublicationService publication,
    IContentRevisionStore revisions,
    IEventPublisher events,
    IEnumerable<IContentTaxonomyService> taxonomyServices)
{
    /// <summary>حداکثر تعداد آیتم در هر عملیات دسته‌ای.</summary>
    public const int MaxBulkItems = 200;

    /// <summary>
    /// Only the first registered taxonomy service is used. With none registered this is null and
    /// taxonomy cleanup is skipped, but a quick edit on a type that declares taxonomies fails in
    /// ResolveQuickTaxonomiesAsync.
    /// </summary>
    private readonly IContentTaxonomyService? _taxonomy = taxonomyServices.FirstOrDefault();

    /// <summary>
    /// ذخیرهٔ ویرایش سبک فهرست مطالب با رعایت هم‌زمانی و قواعد نوع/دسترسی.
    /// </summary>
    public async Task<Result> QuickEditAsync(PostQuickEditModel input, CancellationToken cancellationToken = default)
    {
        // A null model throws instead of returning a Result failure.
        ArgumentNullException.ThrowIfNull(input);

        // Translations are loaded with the post so the edited translation is tracked and saved in
        // the same SaveChanges call.
        var post = await dbContext.Set<Post>()
            .Include(item => item.Translations)
            .FirstOrDefaultAsync(item => item.Id == input.Id, cancellationToken)
            .ConfigureAwait(false);
        if (post is null)
        {
            return Result.Failure(new Error("post.not_found", "مطلب یافت نشد."));
        }

        var descriptor = postTypes.Find(post.PostType);
        // The translation must match both the requested id and the current culture, so a valid id
        // from another culture is reported as missing.
        var translation = post.Translations.FirstOrDefault(item =>
            item.Id == input.TranslationId && item.Culture == cultureContext.CurrentCulture);
        if (descriptor is null || translation is null)
        {
            return Result.Failure(new Error("post.translation_missing", "ترجمهٔ این مطلب یافت نشد."));
        }

        // The client's row version is compared with the loaded one to fail early; an unparsable or
        // absent value counts as a conflict.
        var rowVersion = PostInputRules.ParseRowVersion(input.RowVersion);
        if (rowVersion is null || !post.RowVersion.AsSpan().SequenceEqual(rowVersion))
        {
            return Result.Failure(new Error(
                "post.concurrency_conflict",
                "این مطلب هم‌زمان تغییر کرده است؛ صفحه را تازه‌سازی و دوباره تلاش کنید."));
        }

        if (!Enum.IsDefined(input.Visibility))
        {
            return Result.Failure(new Error("post.visibility_invalid", "نوع دسترسی معتبر نیست."));
        }

        // Quick edit carries no password, so switching a post into PasswordProtected is refused. A
        // post that is already protected may stay protected and keeps its hash, because the hash
        // is cleared only for other visibilities.
        if (input.Visibility == PostVisibility.PasswordProtected
            && post.Visibility != PostVisibility.PasswordProtected)
        {
            return Result.Failure(new Error(
                "post.password_required",
                "رمزدارکردن مطلب فقط از صفحه ویرایش کامل امکان‌پذیر است."));
        }

        // A null title becomes empty, and the 400 limit applies after trimming, so "  abc  "
        // counts as 3 characters.
        var title = (input.Title ?? string.Empty).Trim();
        if (title.Length > 400)
        {
            return Result.Failure(new Error("post.title_too_long", "عنوان مطلب بیش از حد طولانی است."));
        }

        // The author service gets the requested author, the current author and whether the type
        // supports authorship; its value is stored only when authorship is supported.
        var authorResult = await authors.ResolveAsync(
            input.AuthorId,
            post.AuthorId,
            descriptor.Supports(PostTypeFeatures.Authorship),
            cancellationToken).ConfigureAwait(false);
        if (authorResult.IsFailure)
        {
            return Result.Failure(authorResult.Error);
        }

        var format = PostInputRules.NormalizeFormat(input.Format);
        if (format is null)
        {
            return Result.Failure(new Error("post.format_invalid", "ساختار نوشته معتبر نیست."));
        }

        // The publication service decides whether the "change-status" move from the current status
        // to the requested one is allowed, and returns the status to apply.
        var statusResult = await publication.ResolveTargetStatusAsync(
            "change-status", post.Status, input.Status, cancellationToken).ConfigureAwait(false);
        if (statusResult.IsFailure)
        {
            return Result.Failure(statusResult.Error);
        }

        // The schedule is derived from the target status, the locally entered time and the post's
        // existing UTC schedule.
        var scheduleResult = publication.ResolveSchedule(
            statusResult.Value, input.ScheduledAtLocal, post.ScheduledForUtc);
        if (scheduleResult.IsFailure)
        {
            return Result.Failure(scheduleResult.Error);
        }

        // The transaction spans taxonomy resolution, the post save, relation replacement and
        // public-state sync. Any early return disposes it uncommitted, which rolls back whatever
        // it held.
        await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        var taxonomyResult = await ResolveQuickTaxonomiesAsync(input, descriptor, cancellationToken).ConfigureAwait(false);
        if (taxonomyResult.IsFailure)
        {
            return Result.Failure(taxonomyResult.Error);
        }

        // Title and slug change only for types that support titles. The slug base comes from the
        // input slug or the title, and is made unique for the type, route prefix and culture, with
        // the post's own id passed along.
        if (descriptor.Supports(PostTypeFeatures.Title))
        {
            translation.Title = title;
            translation.Slug = await slugs.CreateUniqueAsync(
                post.PostType,
                descriptor.RoutePrefix,
                cultureContext.CurrentCulture,
                slugs.NormalizeBase(input.Slug, title),
                post.Id,
                cancellationToken).ConfigureAwait(false);
        }

        if (descriptor.Supports(PostTypeFeatures.Authorship))
        {
            post.AuthorId = authorResult.Value;
        }

        post.Visibility = input.Visibility;
        if (post.Visibility != PostVisibility.PasswordProtected)
        {
            post.PasswordHash = null;
        }

        if (descriptor.Supports(PostTypeFeatures.Sticky))
        {
            // Sticky survives only for public posts; for example, Private with IsSticky true
            // stores false.
            post.IsSticky = input.Visibility == PostVisibility.Public && input.IsSticky;
        }

        if (descriptor.Supports(PostTypeFeatures.Comments))
        {
            post.AllowComments = input.AllowComments;
        }

        if (descriptor.Supports(PostTypeFeatures.Format))
        {
            post.Format = format;
        }

        // The status is captured before ApplyStatus so AnnounceSavedAsync can detect a move into
        // or out of Published.
        var previousStatus = post.Status;
        publication.ApplyStatus(post, statusResult.Value, scheduleResult.Value);
        // Setting the original row version to the client's value makes the update check against
        // what the client saw, catching changes made between the load and this save.
        dbContext.Entry(post).Property(item => item.RowVersion).OriginalValue = rowVersion;
        try
        {
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            // A conflict at save time returns the same error as the early check, and the
            // transaction is left uncommitted.
            return Result.Failure(new Error(
                "post.concurrency_conflict",
                "این مطلب هم‌زمان تغییر کرده است؛ صفحه را تازه‌سازی و دوباره تلاش کنید."));
        }

        // Relations are replaced only after the post is saved. A failure is returned before
        // commit, so the post changes roll back with it.
        if (_taxonomy is not null && descriptor.Taxonomies.Count > 0)
        {
            var relationsResult = await _taxonomy.ReplaceRelationsAsync(
                descriptor.Taxonomies,
                "post",
                post.Id,
                taxonomyResult.Value.TermIds,
                cancellationToken).ConfigureAwait(false);
            if (relationsResult.IsFailure)
            {
                return relationsResult;
            }
        }

        // Public state is synchronized from the saved post while still inside the transaction.
        await publication.SynchronizePublicStateAsync(post, descriptor, cancellationToken).ConfigureAwait(false);

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Events are sent after commit, so a failure while publishing them cannot undo the saved
        // data.
        await AnnounceSavedAsync(post, previousStatus, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>انتقال یک رکورد به سطل زباله.</summary>
    public Task<Result<int>> TrashAsync(Guid id, CancellationToken cancellationToken = default)
        => ApplyBulkAsync("trash", [id], cancellationToken);

    /// <summary>بازیابی یک رکورد از سطل زباله.</summary>
    public Task<Result<int>> RestoreAsync(Guid id, CancellationToken cancellationToken = default)
        => ApplyBulkAsync("restore", [id], cancellationToken);

    /// <summary>حذف قطعی یک رکورد.</summary>
    public Task<Result<int>> DeletePermanentlyAsync(Guid id, CancellationToken cancellationToken = default)
        => ApplyBulkAsync("delete-permanently", [id], cancellationToken);

    /// <summary>
    /// اجرای یک عملیات گروهی. شناسه‌های ناموجود نادیده گرفته می‌شوند و تعداد واقعاً تحت
    /// تأثیر را برمی‌گردانند.
    /// </summary>
    public async Task<Result<int>> ApplyBulkAsync(
        string action,
        IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken = default)
    {
        // Empty GUIDs are dropped and duplicates removed before counting, so [a, a, Guid.Empty]
        // counts as 1. The limit applies to the distinct count: 200 passes and 201 fails.
        ArgumentNullException.ThrowIfNull(ids);
        var distinctIds = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (distinctIds.Count == 0)
        {
            return Result.Failure<int>(new Error("post.bulk_empty", "حداقل یک مطلب را انتخاب کنید."));
        }

        if (distinctIds.Count > MaxBulkItems)
        {
            return Result.Failure<int>(new Error(
                "post.bulk_limit",
                $"در هر عملیات حداکثر {MaxBulkItems} مطلب مجاز است."));
        }

        // The action name is checked only after the ids, so an empty selection with an unknown
        // action reports post.bulk_empty.
        return action switch
        {
            "trash" => await MoveToTrashAsync(distinctIds, cancellationToken).ConfigureAwait(false),
            "restore" => await RestoreManyAsync(distinctIds, cancellationToken).ConfigureAwait(false),
            "delete-permanently" => await DeleteManyAsync(distinctIds, cancellationToken).ConfigureAwait(false),
            _ => Result.Failure<int>(new Error("post.bulk_action_invalid", "عملیات گروهی معتبر نیست.")),
        };
    }

    /// <summary>
    /// حذف قطعی همهٔ مطالب حذف‌شدهٔ یک نوع؛ در صورت خالی بودن <paramref name="postType"/> برای
    /// همهٔ انواع اعمال می‌شود.
    /// </summary>
    public async Task<Result<int>> EmptyTrashAsync(string? postType, CancellationToken cancellationToken = default)
    {
        // A null or whitespace type means every type. A named type must be registered and shown in
        // admin.
        PostTypeDescriptor? type = null;
        if (!string.IsNullOrWhiteSpace(postType))
        {
            type = postTypes.Find(postType);
            if (type is null || !type.ShowInAdmin)
            {
                return Result.Failure<int>(new Error("post.type_invalid", "نوع مطلب معتبر نیست."));
            }
        }

        // This query lifts the soft-delete filter and keeps only trashed rows. It is reused below
        // for the final ExecuteDeleteAsync.
        var deleted = dbContext.Set<Post>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Where(post => post.IsDeleted);
        if (type is not null)
        {
            deleted = deleted.Where(post => post.PostType == type.SystemName);
        }

        // The ids are materialized for cleanup and events. An empty trash returns 0 without
        // opening a transaction.
        var ids = await deleted.AsNoTracking().Select(post => post.Id).ToListAsync(cancellationToken).ConfigureAwait(false);
        if (ids.Count == 0)
        {
            return Result.Success(0);
        }

        // Translation ids are collected because revision histories are removed under "post" for
        // translation ids as well as post ids.
        var translationIds = await dbContext.Set<PostTranslation>()
            .AsNoTracking()
            .Where(translation => ids.Contains(translation.PostId))
            .Select(translation => translation.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Cleanup runs in chunks of 500; for example, 1,200 ids give batches of 500, 500 and 200.
        foreach (var batch in ids.Chunk(500))
        {
            await publication.DeactivatePublicStateAsync(batch, cancellationToken).ConfigureAwait(false);
            if (_taxonomy is not null)
            {
                await _taxonomy.RemoveEntityRelationsAsync("post", batch, cancellationToken).ConfigureAwait(false);
            }

            await revisions.DeleteEntityHistoriesAsync("post", batch, cancellationToken).ConfigureAwait(false);
        }

        foreach (var batch in translationIds.Chunk(500))
        {
            await revisions.DeleteEntityHistoriesAsync("post", batch, cancellationToken).ConfigureAwait(false);
        }

        // ExecuteDeleteAsync reruns the trashed-rows query after cleanup, and its row count is
        // what gets returned. Deletion events still go out for every id collected earlier.
        var deletedCount = await deleted.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await AnnounceAsync(ids, id => new ContentDeletedEvent("post", id), cancellationToken).ConfigureAwait(false);
        return Result.Success(deletedCount);
    }

    private async Task<Result<int>> MoveToTrashAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
    {
        // The soft-delete filter stays active here, so posts already in the trash are not loaded
        // and not counted.
        var posts = await dbContext.Set<Post>()
            .Where(post => ids.Contains(post.Id))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (posts.Count == 0)
        {
            return Result.Success(0);
        }

        // Public state is deactivated for the loaded posts before they are removed and saved.
        await publication.DeactivatePublicStateAsync(posts.Select(post => post.Id).ToList(), cancellationToken)
            .ConfigureAwait(false);
        dbContext.RemoveRange(posts);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Trashed events are sent only for posts actually loaded, in load order.
        await AnnounceAsync(posts.Select(post => post.Id), id => new ContentTrashedEvent("post", id), cancellationToken)
            .ConfigureAwait(false);
        return Result.Success(posts.Count);
    }

    private async Task<Result<int>> RestoreManyAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
    {
        // Only trashed posts among the ids are restored. Translations are loaded for the
        // public-state synchronization that follows.
        var posts = await dbContext.Set<Post>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Include(post => post.Translations)
            .Where(post => post.IsDeleted && ids.Contains(post.Id))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var post in posts)
        {
            post.IsDeleted = false;
            post.DeletedOnUtc = null;
        }

        // One save covers all restored posts. Synchronization then runs per post and skips posts
        // whose type is no longer registered.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var post in posts)
        {
            var descriptor = postTypes.Find(post.PostType);
            if (descriptor is not null)
            {
                await publication.SynchronizePublicStateAsync(post, descriptor, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        await AnnounceAsync(posts.Select(post => post.Id), id => new ContentRestoredEvent("post", id), cancellationToken)
            .ConfigureAwait(false);
        return Result.Success(posts.Count);
    }

    private async Task<Result<int>> DeleteManyAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
    {
        // Only posts already in the trash can be deleted permanently; ids of live posts are
        // ignored.
        var deletableIds = await dbContext.Set<Post>()
            .AsNoTracking()
            .IgnoreQueryFilters(["SoftDelete"])
            .Where(post => post.IsDeleted && ids.Contains(post.Id))
            .Select(post => post.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (deletableIds.Count == 0)
        {
            return Result.Success(0);
        }

        var translationIds = await dbContext.Set<PostTranslation>()
            .AsNoTracking()
            .Where(translation => deletableIds.Contains(translation.PostId))
            .Select(translation => translation.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await publication.DeactivatePublicStateAsync(deletableIds, cancellationToken).ConfigureAwait(false);
        if (_taxonomy is not null)
        {
            await _taxonomy.RemoveEntityRelationsAsync("post", deletableIds, cancellationToken).ConfigureAwait(false);
        }

        // Histories for the posts and their translations are removed in one call.
        await revisions.DeleteEntityHistoriesAsync(
            "post",
            deletableIds.Concat(translationIds).ToList(),
            cancellationToken).ConfigureAwait(false);
        // The delete repeats the IsDeleted condition, so a post restored in the meantime is not
        // removed.
        var count = await dbContext.Set<Post>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Where(post => post.IsDeleted && deletableIds.Contains(post.Id))
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await AnnounceAsync(deletableIds, id => new ContentDeletedEvent("post", id), cancellationToken).ConfigureAwait(false);
        return Result.Success(count);
    }

    /// <summary>
    /// Events are published one at a time in the order of the ids, each awaited before the next.
    /// </summary>
    private async Task AnnounceAsync(
        IEnumerable<Guid> ids,
        Func<Guid, ContentEvent> factory,
        CancellationToken cancellationToken)
    {
        foreach (var id in ids)
        {
            await events.PublishAsync(factory(id), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A saved event is always sent. A published or unpublished event is added only on a
    /// transition: Draft to Published sends saved and published, while Published to Published sends
    /// only saved.
    /// </summary>
    private async Task AnnounceSavedAsync(Post post, PostStatus previousStatus, CancellationToken cancellationToken)
    {
        var culture = cultureContext.CurrentCulture;
        await events.PublishAsync(new ContentSavedEvent("post", post.Id)
        {
            Culture = culture,
            Status = post.Status.ToString(),
            PreviousStatus = previousStatus.ToString(),
        }, cancellationToken).ConfigureAwait(false);

        if (post.Status == PostStatus.Published && previousStatus != PostStatus.Published)
        {
            await events.PublishAsync(new ContentPublishedEvent("post", post.Id) { Culture = culture }, cancellationToken)
                .ConfigureAwait(false);
        }
        else if (previousStatus == PostStatus.Published && post.Status != PostStatus.Published)
        {
            await events.PublishAsync(new ContentUnpublishedEvent("post", post.Id) { Culture = culture }, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private async Task<Result<ContentTaxonomyAssignment>> ResolveQuickTaxonomiesAsync(
        PostQuickEditModel input,
        PostTypeDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        // Types without taxonomies get an empty assignment and need no taxonomy service.
        if (descriptor.Taxonomies.Count == 0)
        {
            return Result.Success(new ContentTaxonomyAssignment(new HashSet<Guid>()));
        }

        if (_taxonomy is null)
        {
            return Result.Failure<ContentTaxonomyAssignment>(new Error(
                "post.taxonomy_unavailable",
                "سرویس دسته‌بندی مطالب در دسترس نیست."));
        }

        // Category ids from the input are used only when the type lists "category", compared
        // without case.
        var useCategories = descriptor.Taxonomies.Contains(
            "category",
            StringComparer.OrdinalIgnoreCase);
        // Tags are split on comma, Arabic comma, semicolon and line breaks, trimmed, and
        // deduplicated without case. For example, "news, News ;sport" gives "news" and "sport",
        // since the first spelling is kept.
        var newTags = descriptor.Taxonomies.Contains("tag", StringComparer.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(input.Tags)
            ? input.Tags
                .Split([',', '،', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .Select(name => new ContentNewTerm("tag", name))
                .ToList()
            : [];

        // The service turns the chosen category ids and new tag names into the assignment whose
        // TermIds quick edit later writes as relations.
        return await _taxonomy.ResolveAssignmentAsync(
            descriptor.Taxonomies,
            useCategories ? input.CategoryIds : [],
            newTags,
            cultureContext.CurrentCulture,
            cancellationToken).ConfigureAwait(false);
    }
}
