/*
 * Runs the page administration commands: a quick edit of one page and its current-culture
 * translation, and trash, restore and permanent delete over up to 200 pages at once. Each command
 * validates its input first, then writes through the shared PlatformDbContext and hands status,
 * schedule, slug, author and public-row work to the injected page services. Quick edit and
 * permanent delete wrap their writes and public-state changes in one database transaction. Events
 * are published only after changes are saved or committed. Single-page trash, restore and delete
 * reuse the bulk path with a one-item list.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Events;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Platform.Features.Pages.Models;

namespace Zenvavel.Platform.Features.Pages.Services;

/// <summary>
/// Coordinates page lifecycle commands and keeps translation-derived public rows transactionally aligned.
/// </summary>
public sealed class PageAdminCommandService
{
    /// <summary>Maximum records accepted by one bulk operation.</summary>
    public const int MaxBulkItems = 200;
    private readonly PlatformDbContext _dbContext;
    private readonly ICultureContext _cultureContext;
    private readonly PageAuthorService _authors;
    private readonly PageSlugService _slugs;
    private readonly PagePublicationService _publication;
    private readonly PageRevisionService _revisions;
    private readonly IEventPublisher _events;
    /// <summary>
    /// Only the first registered purger is used.
    /// </summary>
    private readonly IContentCommentPurger? _commentPurger;

    /// <summary>Creates the page command service.</summary>
    public PageAdminCommandService(
        PlatformDbContext dbContext,
        ICultureContext cultureContext,
        PageAuthorService authors,
        PageSlugService slugs,
        PagePublicationService publication,
        PageRevisionService revisions,
        IEventPublisher events,
        IEnumerable<IContentCommentPurger> commentPurgers)
    {
        _dbContext = dbContext;
        _cultureContext = cultureContext;
        _authors = authors;
        _slugs = slugs;
        _publication = publication;
        _revisions = revisions;
        _events = events;
        // Optional preview/test hosts may omit comments; translation-history cascade still runs.
        _commentPurger = commentPurgers.FirstOrDefault();
    }

    /// <summary>Handles quick edit without loading visual-editor content.</summary>
    public async Task<Result> QuickEditAsync(PageQuickEditModel input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Translations are loaded eagerly because the edited translation is picked from the page's
        // own collection rather than queried separately.
        var page = await _dbContext.Set<Page>().Include(item => item.Translations).FirstOrDefaultAsync(item => item.Id == input.Id, cancellationToken).ConfigureAwait(false);
        if (page is null)
        {
            return Result.Failure(new Error("page.not_found", "برگه یافت نشد."));
        }
        // The translation must match both the submitted id and the request's current culture, so a
        // valid id from another culture is reported as missing.
        var translation = page.Translations.FirstOrDefault(item => item.Id == input.TranslationId && item.Culture == _cultureContext.CurrentCulture);
        if (translation is null)
        {
            return Result.Failure(new Error("page.translation_missing", "ترجمهٔ این برگه یافت نشد."));
        }
        var rowVersion = PageInputRules.ParseRowVersion(input.RowVersion);
        // An unreadable token parses to null and counts as a conflict too. The same token is
        // enforced again when the changes are saved.
        if (rowVersion is null || !page.RowVersion.SequenceEqual(rowVersion))
        {
            return Result.Failure(new Error("page.concurrency_conflict", "این برگه هم‌زمان تغییر کرده است؛ صفحه را تازه‌سازی و دوباره تلاش کنید."));
        }

        // Rejects numeric values cast into the enum that name no member.
        if (!Enum.IsDefined(input.Visibility))
        {
            return Result.Failure(new Error("page.visibility_invalid", "نوع دسترسی معتبر نیست."));
        }
        // Password protection can be kept here but not newly switched on, since quick edit carries
        // no password. Turning it off is allowed and clears the hash below.
        if (input.Visibility == PageVisibility.PasswordProtected && page.Visibility != PageVisibility.PasswordProtected)
        {
            return Result.Failure(new Error("page.password_required", "رمزدارکردن برگه فقط از صفحه ویرایش کامل امکان‌پذیر است."));
        }
        var title = (input.Title ?? string.Empty).Trim();
        // Example: "  About us " trims to 8 characters and passes. Whitespace-only input trims to
        // length 0 and fails, as does anything over 400 characters.
        if (title.Length is 0 or > 400)
        {
            return Result.Failure(new Error("page.title_invalid", "عنوان برگه معتبر نیست."));
        }
        var authorResult = await _authors.ResolveAsync(input.AuthorId, page.AuthorId, cancellationToken).ConfigureAwait(false);
        if (authorResult.IsFailure)
        {
            return Result.Failure(authorResult.Error);
        }
        // The action name and the current status are passed so the publication service can judge
        // the requested transition from the current one.
        var statusResult = await _publication.ResolveTargetStatusAsync("change-status", page.Status, input.Status, cancellationToken).ConfigureAwait(false);
        if (statusResult.IsFailure)
        {
            return Result.Failure(statusResult.Error);
        }
        // The schedule is resolved for the already-resolved target status, with the page's
        // existing UTC schedule passed alongside the submitted local time.
        var scheduleResult = _publication.ResolveSchedule(statusResult.Value, input.ScheduledAtLocal, page.ScheduledForUtc);
        if (scheduleResult.IsFailure)
        {
            return Result.Failure(scheduleResult.Error);
        }

        // All validation finishes before this point, so rejected input never opens a transaction.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        translation.Title = title;
        // The slug base comes from the submitted slug or the title. The page id is passed along
        // with the culture to the uniqueness check.
        translation.Slug = await _slugs.CreateUniqueAsync(_cultureContext.CurrentCulture, _slugs.NormalizeBase(input.Slug, title), page.Id, cancellationToken).ConfigureAwait(false);
        page.AuthorId = authorResult.Value;
        page.Visibility = input.Visibility;
        if (page.Visibility != PageVisibility.PasswordProtected)
        {
            page.PasswordHash = null;
        }
        page.AllowComments = input.AllowComments;
        // Builder documents are published before ApplyStatus so a failure stops the edit.
        // Returning here skips the commit, and the transaction is disposed uncommitted.
        if (statusResult.Value == PageStatus.Published)
        {
            var builderPublish = await _publication.PublishBuilderDocumentsAsync(page, cancellationToken).ConfigureAwait(false);
            if (builderPublish.IsFailure)
            {
                return builderPublish;
            }
        }
        _publication.ApplyStatus(page, statusResult.Value, scheduleResult.Value);
        // Setting the original RowVersion to the client's token makes SaveChanges compare the
        // database row with what the editor last saw, not with the value loaded moments ago. An
        // edit made in between therefore raises DbUpdateConcurrencyException.
        _dbContext.Entry(page).Property(item => item.RowVersion).OriginalValue = rowVersion;

        try
        {
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            return Result.Failure(new Error("page.concurrency_conflict", "این برگه هم‌زمان تغییر کرده است؛ صفحه را تازه‌سازی و دوباره تلاش کنید."));
        }
        // Public rows are synchronized after SaveChanges but inside the same transaction, so page,
        // translation and public state commit together.
        await _publication.SynchronizePublicStateAsync(page, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>Moves one page to trash.</summary>
    public Task<Result<int>> TrashAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApplyBulkAsync("trash", [id], cancellationToken);

    /// <summary>Restores one page.</summary>
    public Task<Result<int>> RestoreAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApplyBulkAsync("restore", [id], cancellationToken);

    /// <summary>Permanently deletes one page.</summary>
    public Task<Result<int>> DeletePermanentlyAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApplyBulkAsync("delete-permanently", [id], cancellationToken);

    /// <summary>Applies one bulk action with a 200-item safety limit.</summary>
    public async Task<Result<int>> ApplyBulkAsync(string action, IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
    {
        // Example: [A, A, Guid.Empty, B] becomes [A, B], a count of 2. Counts are checked before
        // the action name, so an unknown action with no usable ids reports bulk_empty rather than
        // bulk_action_invalid.
        ArgumentNullException.ThrowIfNull(ids);
        var uniqueIds = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (uniqueIds.Count == 0)
        {
            return Result.Failure<int>(new Error("page.bulk_empty", "حداقل یک برگه را انتخاب کنید."));
        }
        if (uniqueIds.Count > MaxBulkItems)
        {
            return Result.Failure<int>(new Error("page.bulk_limit", $"در هر عملیات حداکثر {MaxBulkItems} برگه مجاز است."));
        }
        return action switch
        {
            "trash" => await MoveToTrashAsync(uniqueIds, cancellationToken).ConfigureAwait(false),
            "restore" => await RestoreManyAsync(uniqueIds, cancellationToken).ConfigureAwait(false),
            "delete-permanently" => await DeleteManyAsync(uniqueIds, cancellationToken).ConfigureAwait(false),
            _ => Result.Failure<int>(new Error("page.bulk_action_invalid", "عملیات گروهی معتبر نیست."))
        };
    }

    /// <summary>Permanently deletes every active page already in trash.</summary>
    public async Task<Result<int>> EmptyTrashAsync(CancellationToken cancellationToken = default)
    {
        // Ignoring the SoftDelete filter makes trashed pages visible. The list goes straight to
        // DeleteManyAsync, so the 200-item limit of ApplyBulkAsync does not apply here.
        var ids = await _dbContext.Set<Page>()
            .IgnoreQueryFilters(["SoftDelete"])
            .AsNoTracking()
            .Where(page => page.IsDeleted)
            .Select(page => page.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // An empty trash returns a zero count without opening a transaction.
        return ids.Count == 0 ? Result.Success(0) : await DeleteManyAsync(ids, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Ids with no matching page under the default query filters are skipped, and the result counts
    /// only the pages found. Public rows are deactivated before the pages are removed and saved,
    /// and trash events follow a successful SaveChanges.
    /// </summary>
    private async Task<Result<int>> MoveToTrashAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
    {
        var pages = await _dbContext.Set<Page>().Where(page => ids.Contains(page.Id)).ToListAsync(cancellationToken).ConfigureAwait(false);
        if (pages.Count == 0)
        {
            return Result.Success(0);
        }
        await _publication.DeactivatePublicStateAsync(pages.Select(page => page.Id).ToList(), cancellationToken).ConfigureAwait(false);
        _dbContext.RemoveRange(pages);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await AnnounceAsync(pages.Select(page => page.Id), id => new ContentTrashedEvent("page", id), cancellationToken).ConfigureAwait(false);
        return Result.Success(pages.Count);
    }

    /// <summary>
    /// Only pages currently flagged deleted are restored; other ids are skipped and do not count.
    /// Translations are loaded with the pages so SynchronizePublicStateAsync receives complete
    /// pages.
    /// </summary>
    private async Task<Result<int>> RestoreManyAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
    {
        var pages = await _dbContext.Set<Page>()
            .IgnoreQueryFilters(["SoftDelete"]).Include(page => page.Translations)
            .Where(page => page.IsDeleted && ids.Contains(page.Id))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var page in pages)
        {
            page.IsDeleted = false;
            page.DeletedOnUtc = null;
        }
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Sync runs after the save, one page at a time, so public rows follow the persisted
        // restored state.
        foreach (var page in pages)
        {
            await _publication.SynchronizePublicStateAsync(page, cancellationToken).ConfigureAwait(false);
        }
        await AnnounceAsync(pages.Select(page => page.Id), id => new ContentRestoredEvent("page", id), cancellationToken).ConfigureAwait(false);
        return Result.Success(pages.Count);
    }

    /// <summary>
    /// Only pages already in trash are deleted, and active pages among the ids are ignored. A page
    /// must therefore be trashed before it can be removed permanently.
    /// </summary>
    private async Task<Result<int>> DeleteManyAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
    {
        var deletableIds = await _dbContext.Set<Page>()
            .IgnoreQueryFilters(["SoftDelete"]).AsNoTracking()
            .Where(page => page.IsDeleted && ids.Contains(page.Id))
            .Select(page => page.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (deletableIds.Count == 0)
        {
            return Result.Success(0);
        }
        // Translation ids are read before anything is removed because revision histories are
        // deleted by translation id, not by page id.
        var translationIds = await _dbContext.Set<PageTranslation>().AsNoTracking()
            .Where(translation => deletableIds.Contains(translation.PageId))
            .Select(translation => translation.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Deactivation, comment purge, history deletion and the page delete share one transaction.
        // If any step throws, all of them are left uncommitted.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await _publication.DeactivatePublicStateAsync(deletableIds, cancellationToken).ConfigureAwait(false);
        if (_commentPurger is not null)
        {
            await _commentPurger.PurgeAsync("page", deletableIds, cancellationToken).ConfigureAwait(false);
        }
        await _revisions.DeleteHistoriesAsync(translationIds, cancellationToken).ConfigureAwait(false);
        // ExecuteDeleteAsync runs a set-based DELETE without loading or tracking the pages. The
        // IsDeleted condition is repeated so a page restored since the first query is kept, and
        // the count reflects the rows actually deleted.
        var count = await _dbContext.Set<Page>()
            .IgnoreQueryFilters(["SoftDelete"])
            .Where(page => page.IsDeleted && deletableIds.Contains(page.Id))
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Deletion events follow the commit, so listeners are never told about a rollback.
        await AnnounceAsync(deletableIds, id => new ContentDeletedEvent("page", id), cancellationToken).ConfigureAwait(false);
        return Result.Success(count);
    }

    /// <summary>
    /// Publishes one event per id in sequence, awaiting each before the next. The factory chooses
    /// the event type, and an exception from the publisher stops the remaining announcements.
    /// </summary>
    private async Task AnnounceAsync(IEnumerable<Guid> ids, Func<Guid, ContentEvent> factory, CancellationToken cancellationToken)
    {
        foreach (var id in ids)
        {
            await _events.PublishAsync(factory(id), cancellationToken).ConfigureAwait(false);
        }
    }
}
