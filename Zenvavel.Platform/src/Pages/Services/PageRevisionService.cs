/*
 * Stores, lists, compares and restores content snapshots of a single page translation, kept in the
 * shared revision store under one fixed entity type. CaptureAsync serializes a snapshot and hands
 * it to the store along with the configured retention count. GetModelAsync builds the history
 * screen, optionally diffing two snapshots field by field. RestoreAsync first checks the snapshot
 * and the caller's row version. It then records the current state as a revision, applies the
 * snapshot, saves, resynchronizes publication, and records a "restored" revision inside one
 * database transaction.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Revisions;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Platform.Features.Pages.Models;
using Zenvavel.Framework.Web.Ui;

namespace Zenvavel.Platform.Features.Pages.Services;
public sealed class PageRevisionService(
    PlatformDbContext dbContext,
    IContentRevisionStore revisions,
    ISettingsService settings,
    PageSlugService slugs,
    PagePublicationService publication,
    RichContentSanitizer sanitizer,
    IEnumerable<IUserDirectory> userDirectories)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; snapshots must be read back
    /// with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    internal const string CustomFieldOwner = "platform";
    /// <summary>
    /// Every store call passes this key with the translation id, so histories of other entity kinds
    /// never mix with page histories.
    /// </summary>
    private const string RevisionEntityType = "page-content";
    /// <summary>
    /// Only the first registered directory is used; with none registered, creator names fall back
    /// to a fixed label.
    /// </summary>
    private readonly IUserDirectory? _users = userDirectories.FirstOrDefault();

    public async Task CaptureAsync(Page page, PageTranslation translation,
        PageRevisionReason reason, CancellationToken cancellationToken = default)
    {
        var snapshot = CreateSnapshot(page, translation);
        var json = JsonSerializer.Serialize(snapshot, JsonOptions);
        // Retention comes from settings at each capture, so a changed limit applies from the next
        // capture onward.
        var config = await settings.GetAsync<RevisionSettings>(cancellationToken)
            .ConfigureAwait(false);
        await revisions.CaptureAsync(new RevisionCaptureRequest
        {
            EntityType = RevisionEntityType,
            EntityId = translation.Id,
            SnapshotJson = json,
            Reason = ReasonKey(reason),
            Label = translation.Title,
            KeepLast = config.KeepLastRevisions
        }, cancellationToken)
            .ConfigureAwait(false);
    }

    public Task<int> CountAsync(Guid translationId, CancellationToken cancellationToken = default)
        => revisions.CountAsync(RevisionEntityType, translationId, cancellationToken);

    public Task<Result> DeleteAsync(Guid translationId, Guid revisionId,
        CancellationToken cancellationToken = default)
        => revisions.DeleteAsync(RevisionEntityType, translationId, revisionId, cancellationToken: cancellationToken);

    public Task<int> ClearAsync(Guid translationId, CancellationToken cancellationToken = default)
        => revisions.ClearAsync(RevisionEntityType, translationId, cancellationToken: cancellationToken);

    public Task DeleteHistoriesAsync(IReadOnlyCollection<Guid> translationIds,
        CancellationToken cancellationToken = default)
        => revisions.DeleteEntityHistoriesAsync(RevisionEntityType, translationIds, cancellationToken);

    public async Task<PageRevisionsModel?> GetModelAsync(Guid pageId, Guid translationId,
        Guid? fromId = null, Guid? toId = null, CancellationToken cancellationToken = default)
    {
        // Projects only the row version and the one matching translation, so a translation id that
        // belongs to another page yields null below.
        var page = await dbContext.Set<Page>().AsNoTracking()
            .Where(item => item.Id == pageId)
            .Select(item => new
            {
                item.Id,
                item.RowVersion,
                Translation = item.Translations
                    .Where(translation => translation.Id == translationId)
                    .Select(translation => new
                    {
                        Id = translation.Id,
                        Culture = translation.Culture,
                        Title = translation.Title
                    })
                    .FirstOrDefault()
            })
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (page?.Translation is null) { return null; }

        var revisionEntries = await revisions
            .GetHistoryAsync(RevisionEntityType, translationId, cancellationToken)
            .ConfigureAwait(false);
        // Creators are resolved in one batch lookup; entries without a creator are skipped here
        // and shown with the fallback name.
        var creatorIds = revisionEntries.Where(item => item.CreatedById.HasValue)
            .Select(item => item.CreatedById!.Value).Distinct().ToList();
        var userEntries = _users is null
            ? new Dictionary<Guid, UserDirectoryEntry>()
            : await _users.FindManyAsync(creatorIds, cancellationToken).ConfigureAwait(false);
        // Treats the first entry returned by the history as the latest and flags only that row.
        var latestId = revisionEntries.FirstOrDefault()?.Id;
        var historyRows = revisionEntries.Select(item =>
            new PageRevisionListItem(item.Id, item.RevisionNumber,
                ReasonFrom(item.Reason), item.CreatedOnUtc,
                item.CreatedById.HasValue && userEntries.TryGetValue(item.CreatedById.Value, out var user)
                    ? user.DisplayName
                    : "سامانه",
                item.Label ?? "بدون عنوان", item.Id == latestId))
            .ToList();

        IReadOnlyList<RevisionCompareField> comparison = [];
        if (fromId.HasValue && toId.HasValue)
        {
            // Both ids must belong to this translation's own history before any snapshot is
            // loaded; otherwise no comparison is shown.
            var selectedIds = revisionEntries.Select(item => item.Id).ToHashSet();
            if (selectedIds.Contains(fromId.Value) && selectedIds.Contains(toId.Value))
            {
                var fromJson = await revisions.GetSnapshotJsonAsync(fromId.Value, cancellationToken)
                    .ConfigureAwait(false);
                var toJson = await revisions.GetSnapshotJsonAsync(toId.Value, cancellationToken)
                    .ConfigureAwait(false);
                if (fromJson is not null && toJson is not null)
                {
                    var from = Deserialize(fromJson);
                    var to = Deserialize(toJson);
                    // Custom fields are not compared; only title, slug, body and three SEO values
                    // appear, in this fixed order.
                    comparison =
                    [
                        Field("عنوان", from.Title, to.Title),
                        Field("نامک", from.Slug, to.Slug),
                        Field("محتوا", from.Body, to.Body),
                        Field("عنوان سئو", from.Seo?.MetaTitle, to.Seo?.MetaTitle),
                        Field("توضیح متا", from.Seo?.MetaDescription, to.Seo?.MetaDescription),
                        Field("Canonical", from.Seo?.CanonicalUrl, to.Seo?.CanonicalUrl)
                    ];
                }
            }
        }

        return new PageRevisionsModel
        {
            PageId = page.Id,
            TranslationId = page.Translation.Id,
            EditCulture = page.Translation.Culture,
            PageTitle = page.Translation.Title,
            RowVersion = Convert.ToBase64String(page.RowVersion),
            FromRevisionId = fromId,
            ToRevisionId = toId,
            Revisions = historyRows,
            Comparison = comparison
        };
    }

    /// <summary>
    /// Returns failures for a missing page or revision, a stale row version or a missing
    /// translation, and writes nothing in those cases.
    /// </summary>
    public async Task<Result> RestoreAsync(Guid pageId, Guid translationId,
        Guid revisionId, string? rowVersionText, CancellationToken cancellationToken = default)
    {
        var page = await dbContext.Set<Page>()
            .Include(item => item.Translations)
            .Include(item => item.Metadata)
            .FirstOrDefaultAsync(item => item.Id == pageId, cancellationToken)
            .ConfigureAwait(false);
        var entry = await revisions.GetAsync(revisionId, cancellationToken).ConfigureAwait(false);
        // The revision must be a page-content entry for this exact translation, so a valid id
        // taken from another history is rejected.
        if (page is null || entry is null || entry.EntityType != RevisionEntityType
            || entry.EntityId != translationId)
        {
            return Result.Failure(new Error("page.revision_not_found",
                "نسخهٔ انتخاب‌شده یافت نشد."));
        }

        var json = await revisions.GetSnapshotJsonAsync(revisionId, cancellationToken)
            .ConfigureAwait(false);
        if (json is null) { return Result.Failure(new Error("page.revision_not_found", "نسخهٔ انتخاب‌شده یافت نشد.")); }
        var rowVersion = PageInputRules.ParseRowVersion(rowVersionText);
        // A missing or unparsable row version is treated the same as a mismatch, so the caller
        // must send back the value from GetModelAsync.
        if (rowVersion is null || !page.RowVersion.SequenceEqual(rowVersion))
        {
            return Result.Failure(new Error("page.concurrency_conflict",
                "برگه پس از بازشدن تاریخچه تغییر کرده است؛ صفحه را تازه‌سازی کنید."));
        }

        var snapshot = Deserialize(json);
        // The snapshot's own translation id must also match, guarding against a stored snapshot
        // whose content names another translation.
        var translation = page.Translations.FirstOrDefault(item => item.Id == translationId
            && item.Id == snapshot.PageTranslationId);
        if (translation is null)
        {
            return Result.Failure(new Error("page.translation_missing", "ترجمهٔ برگه یافت نشد."));
        }

        // Captures the current state before overwriting it, so a restore can itself be undone from
        // the history.
        await CaptureAsync(page, translation, PageRevisionReason.Updated, cancellationToken)
            .ConfigureAwait(false);
        translation.Title = snapshot.Title;
        // The stored slug is normalized again (falling back to the title) and made unique for the
        // culture, since another page may have taken it since capture.
        translation.Slug = await slugs.CreateUniqueAsync(translation.Culture,
            slugs.NormalizeBase(snapshot.Slug, snapshot.Title), page.Id, cancellationToken)
            .ConfigureAwait(false);
        // Stored bodies are sanitized again rather than trusted as they were saved.
        translation.Body = sanitizer.Sanitize(snapshot.Body);
        // A snapshot without SEO leaves the current SEO values untouched instead of clearing them.
        if (snapshot.Seo is not null) { translation.Seo = snapshot.Seo; }
        ReplaceCustomFields(page, snapshot.CustomFields);
        // Setting the original value makes the save's concurrency check compare against the
        // version the caller saw, not the one just loaded.
        dbContext.Entry(page).Property(item => item.RowVersion).OriginalValue = rowVersion;
        await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Returning here disposes the transaction without committing, so nothing from this
            // attempt is kept.
            return Result.Failure(new Error("page.concurrency_conflict",
                "برگه هم‌زمان تغییر کرد؛ صفحه را تازه‌سازی کنید."));
        }
        // Publication sync and the "restored" capture run before commit, so a failure in either
        // leaves the transaction uncommitted.
        await publication.SynchronizePublicStateAsync(page, cancellationToken).ConfigureAwait(false);
        await CaptureAsync(page, translation, PageRevisionReason.Restored, cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// The leading 1 is the snapshot format version. Only page-level, unprotected fields owned by
    /// "platform" are kept, ordered by key so equal content serializes identically.
    /// </summary>
    private static PageRevisionSnapshot CreateSnapshot(Page page, PageTranslation translation)
        => new(1, translation.Id, translation.Title, translation.Slug,
            translation.Body, translation.Seo,
            page.Metadata.Where(item => item.Owner == CustomFieldOwner
                && item.PageTranslationId is null && !item.IsProtected)
                .OrderBy(item => item.Key)
                .Select(item => new PageSnapshotCustomField(item.Key, item.ValueJson))
                .ToList());
    /// <summary>
    /// A literal JSON null deserializes to null and becomes an exception rather than an empty
    /// snapshot.
    /// </summary>
    private static PageRevisionSnapshot Deserialize(string json)
        => JsonSerializer.Deserialize<PageRevisionSnapshot>(json, JsonOptions)
            ?? throw new InvalidOperationException("Page revision snapshot is invalid.");
    /// <summary>
    /// Updated and any unlisted value fall to the default branch, so both are stored as "updated".
    /// </summary>
    private static string ReasonKey(PageRevisionReason reason) => reason switch
    {
        PageRevisionReason.Created => "created",
        PageRevisionReason.Published => "published",
        PageRevisionReason.Scheduled => "scheduled",
        PageRevisionReason.StatusChanged => "status_changed",
        PageRevisionReason.Restored => "restored",
        _ => "updated"
    };
    /// <summary>
    /// Unknown or legacy keys read back as Updated rather than failing.
    /// </summary>
    private static PageRevisionReason ReasonFrom(string key) => key switch
    {
        "created" => PageRevisionReason.Created,
        "published" => PageRevisionReason.Published,
        "scheduled" => PageRevisionReason.Scheduled,
        "status_changed" => PageRevisionReason.StatusChanged,
        "restored" => PageRevisionReason.Restored,
        _ => PageRevisionReason.Updated
    };
    /// <summary>
    /// Nulls show as empty text, but the change flag compares the raw values, so null before and ""
    /// after is reported as changed.
    /// </summary>
    private static RevisionCompareField Field(string label, string? before, string? after)
        => new(label, before ?? string.Empty, after ?? string.Empty,
            !string.Equals(before, after, StringComparison.Ordinal));
    /// <summary>
    /// Makes the page's unprotected page-level platform fields match the snapshot: matching keys
    /// are updated, new keys are added, and leftover keys are deleted.
    /// </summary>
    private void ReplaceCustomFields(Page page, IReadOnlyCollection<PageSnapshotCustomField> fields)
    {
        var existing = page.Metadata.Where(metadata => metadata.Owner == CustomFieldOwner
            && metadata.PageTranslationId is null && !metadata.IsProtected).ToList();
        // Take runs before DistinctBy, so duplicates use up the limit. Keys are cut to 128
        // characters and compared ignoring case, and the first of "Color" and "color" wins.
        foreach (var field in fields.Take(PageEditorModel.MaxCustomFields).DistinctBy(field =>
            field.Key[..Math.Min(field.Key.Length, 128)], StringComparer.OrdinalIgnoreCase))
        {
            var key = field.Key[..Math.Min(field.Key.Length, 128)];
            var metadata = existing.FirstOrDefault(item =>
                string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (metadata is not null)
            {
                metadata.ValueJson = field.ValueJson;
                // Removing the match here leaves in existing only the fields that the snapshot no
                // longer has.
                existing.Remove(metadata);
                continue;
            }
            metadata = new PageMetadata
            {
                PageId = page.Id,
                Owner = CustomFieldOwner,
                Key = key,
                ValueJson = field.ValueJson,
                IsProtected = false
            };
            page.Metadata.Add(metadata);
            // Added to both the collection and the context, so the new row is inserted whether or
            // not the collection is tracked.
            dbContext.Add(metadata);
        }

        // Fields absent from the snapshot are deleted from the database and also dropped from the
        // in-memory page, so publication sync sees the restored set.
        dbContext.RemoveRange(existing);
        foreach (var metadata in existing) { page.Metadata.Remove(metadata); }
    }
}
