/*
 * Stores JSON snapshots of entities as numbered revisions in the host DbContext, with numbering
 * kept separately for each EntityType and EntityId pair. A capture is skipped when its SHA-256
 * hash matches the newest stored revision. Delete, clear, prune, purge and delete-all first gather
 * pinned revision ids through CollectPinsAsync and leave those rows in place;
 * DeleteEntityHistoriesAsync does not consult pins. CaptureAsync retries numbering when a save
 * fails and can prune afterwards through PruneAsync, which PurgeAsync also reuses for each
 * document. Bulk removals use ExecuteDeleteAsync, which deletes directly in the database instead
 * of going through the change tracker.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Revisions;

namespace Zenvavel.Framework.Infrastructure.Revisions;

/// <summary>
/// پیاده\u200cسازی <see cref="IContentRevisionStore"/> روی DbContext میزبان.
/// </summary>
/// <remarks>
/// سیاست حذف «نسخهٔ جاری قابل حذف نیست»: شناسهٔ نسخه\u200cهایی که «جاری» به شمار می\u200cآیند از همهٔ
/// <see cref="IRevisionPinProvider"/>\u200cهای ثبت\u200cشده جمع می\u200cشوند؛ حذفِ منفرد در برابر
/// پین\u200cشده «شکست ساختاریافته با دلیل شفاف» برمی\u200cگرداند و حذف گروهی/هرس/پاکسازی/پاکسازیِ
/// سراسری پین\u200cشده\u200cها را رد می\u200cکنند. شمارش نسخه\u200cها مبتنی بر COUNT بانکی است.
/// </remarks>
public sealed class ContentRevisionStore : IContentRevisionStore
{
    // بیشینهٔ سه تلاش برای شماره\u200cگذاری در برابر ذخیره\u200cسازی\u200cهای هم\u200cزمان.
    private const int MaxNumberingAttempts = 3;

    private readonly DbContext dbContext;
    private readonly IClock clock;
    private readonly ICurrentUser currentUser;
    /// <summary>
    /// Every provider is enumerated on each CollectPinsAsync call, so the cost of pin lookups grows
    /// with the number of registered providers.
    /// </summary>
    private readonly IEnumerable<IRevisionPinProvider> pinProviders;

    public ContentRevisionStore(
        DbContext dbContext, IClock clock, ICurrentUser currentUser, IEnumerable<IRevisionPinProvider> pinProviders)
    {
        this.dbContext = dbContext;
        this.clock = clock;
        this.currentUser = currentUser;
        this.pinProviders = pinProviders;
    }

    /// <summary>
    /// Resolved from the shared host context on each access, so all methods read and write through
    /// the same change tracker.
    /// </summary>
    private DbSet<ContentRevision> Set => dbContext.Set<ContentRevision>();

    /// <inheritdoc />
    public async Task<RevisionCaptureResult> CaptureAsync(
        RevisionCaptureRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Computed once, before the loop, because the snapshot does not change between numbering
        // attempts.
        var contentHash = Hash(request.SnapshotJson);

        // The loop has no exit condition: it ends by returning, or by letting the
        // DbUpdateException escape on the third attempt, because the catch filter only applies
        // while attempt is below MaxNumberingAttempts.
        for (var attempt = 1; ; attempt++)
        {
            // Only the newest revision's id, number and hash are read; a retry re-reads them, so a
            // number taken by a concurrent save is seen.
            var latest = await Set.AsNoTracking()
                .Where(item => item.EntityType == request.EntityType && item.EntityId == request.EntityId)
                .OrderByDescending(item => item.RevisionNumber)
                .Select(item => new { item.Id, item.RevisionNumber, item.ContentHash })
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            // Deduplication compares against the newest revision only, so restoring an older
            // identical snapshot still creates a new row; the case-insensitive compare also
            // matches stored hashes written in uppercase hex.
            if (latest is not null
                && string.Equals(latest.ContentHash, contentHash, StringComparison.OrdinalIgnoreCase))
            {
                // A skipped capture returns the existing revision and never triggers pruning.
                return new RevisionCaptureResult(latest.Id, latest.RevisionNumber, Persisted: false);
            }

            // The number follows the newest one, for example newest 7 gives 8, and an entity with
            // no revisions starts at 1; the label is cut to 400 characters.
            var entry = new ContentRevision
            {
                EntityType = request.EntityType,
                EntityId = request.EntityId,
                RevisionNumber = (latest?.RevisionNumber ?? 0) + 1,
                Reason = request.Reason,
                Label = Trim(request.Label, 400),
                SnapshotJson = request.SnapshotJson,
                ContentHash = contentHash,
                CreatedOnUtc = clock.UtcNow,
                CreatedById = currentUser.UserId
            };

            Set.Add(entry);

            try
            {
                // SaveChangesAsync flushes every pending change tracked by the shared context, not
                // only this entry.
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (DbUpdateException) when (attempt < MaxNumberingAttempts)
            {
                // برخورد شمارهٔ بعدی با نسخهٔ همزمان: پس از جدا کردن موجودیت از ردگیر، شمارش دوباره و
                // ساخت از نو. پشتوانهٔ پایگاه داده شاخص منحصربه\u200cفرد (<c>EntityType</c>، <c>EntityId</c> و
                // RevisionNumber) است که نسخهٔ تکراری را در سطح بانک رد می\u200cکند.
                dbContext.Entry(entry).State = EntityState.Detached;
                continue;
            }

            // Pruning runs only after a successful save and merges the request's pinned ids with
            // the provider pins; its deleted count is not part of the result.
            if (request.KeepLast is { } keepLast)
            {
                await PruneAsync(request.EntityType, request.EntityId, keepLast,
                    request.PinnedRevisionIds, cancellationToken).ConfigureAwait(false);
            }

            // entry.Id is read after the save, so it holds whatever key the save assigned.
            return new RevisionCaptureResult(entry.Id, entry.RevisionNumber, Persisted: true);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RevisionEntry>> GetHistoryAsync(
        string entityType,
        Guid entityId,
        CancellationToken cancellationToken = default)
    {
        // Newest first; snapshot JSON is left out here and is loaded one revision at a time by
        // GetSnapshotJsonAsync.
        var rows = await Set.AsNoTracking()
            .Where(item => item.EntityType == entityType && item.EntityId == entityId)
            .OrderByDescending(item => item.RevisionNumber)
            .Select(item => new RevisionEntry(
                item.Id, item.EntityType, item.EntityId, item.RevisionNumber, item.Reason, item.Label,
                item.CreatedOnUtc, item.CreatedById))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return rows;
    }

    /// <inheritdoc />
    public Task<int> CountAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default) =>
        Set.CountAsync(item => item.EntityType == entityType && item.EntityId == entityId, cancellationToken);

    /// <inheritdoc />
    public async Task<RevisionEntry> GetAsync(Guid revisionId, CancellationToken cancellationToken = default)
    {
        var row = await Set.AsNoTracking()
            .Where(item => item.Id == revisionId)
            .Select(item => new RevisionEntry(
                item.Id, item.EntityType, item.EntityId, item.RevisionNumber, item.Reason, item.Label,
                item.CreatedOnUtc, item.CreatedById))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // When no revision has that id, FirstOrDefaultAsync produces null, and that value is
        // returned as is.
        return row;
    }

    /// <inheritdoc />
    public Task<string?> GetSnapshotJsonAsync(Guid revisionId, CancellationToken cancellationToken = default) =>
        Set.AsNoTracking().Where(item => item.Id == revisionId).Select(item => item.SnapshotJson)
            .FirstOrDefaultAsync(cancellationToken);

    /// <inheritdoc />
    public async Task<Result> DeleteAsync(
        string entityType,
        Guid entityId,
        Guid revisionId,
        IReadOnlyCollection<Guid>? pinnedIds = null,
        CancellationToken cancellationToken = default)
    {
        // Pins are gathered only for this entity's type and id.
        var pins = await CollectPinsAsync(entityType, entityId, pinnedIds, cancellationToken)
            .ConfigureAwait(false);

        // The pin check runs before the existence check, so a pinned id is reported as in use even
        // if no matching row exists.
        if (pins.Contains(revisionId))
        {
            return Result.Failure(new Error("revision.in_use", "نسخهٔ جاری (پیش\u200Cنویس/منتشرشده) قابل حذف نیست."));
        }

        // Type and entity id are part of the filter, so a revision id that belongs to another
        // entity deletes nothing and yields revision.not_found.
        var removed = await Set
            .Where(item => item.Id == revisionId && item.EntityType == entityType && item.EntityId == entityId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        return removed > 0
            ? Result.Success()
            : Result.Failure(new Error("revision.not_found", "نسخهٔ انتخاب\u200Cشده یافت نشد."));
    }

    /// <inheritdoc />
    public async Task<int> ClearAsync(
        string entityType,
        Guid entityId,
        IReadOnlyCollection<Guid>? pinnedIds = null,
        CancellationToken cancellationToken = default)
    {
        var pins = await CollectPinsAsync(entityType, entityId, pinnedIds, cancellationToken)
            .ConfigureAwait(false);

        // Removes every unpinned revision of the entity and returns how many rows the database
        // deleted.
        return await Set
            .Where(item => item.EntityType == entityType && item.EntityId == entityId && !pins.Contains(item.Id))
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<int> PruneAsync(
        string entityType,
        Guid entityId,
        int keepLast,
        IReadOnlyCollection<Guid>? pinnedIds = null,
        CancellationToken cancellationToken = default)
    {
        var candidatePins = await CollectPinsAsync(entityType, entityId, pinnedIds, cancellationToken)
            .ConfigureAwait(false);

        // Candidate pins are narrowed to ids that really belong to this entity, so pins on other
        // entities do not shrink the quota below.
        var pins = candidatePins.Count == 0
            ? new HashSet<Guid>()
            : await Set.AsNoTracking()
                .Where(item => item.EntityType == entityType
                               && item.EntityId == entityId
                               && candidatePins.Contains(item.Id))
                .Select(item => item.Id)
                .ToHashSetAsync(cancellationToken)
                .ConfigureAwait(false);

        // Pinned revisions count toward keepLast: with keepLast 5 and 2 pins, the 3 newest
        // unpinned revisions plus the 2 pinned ones survive; with 6 pins, or a negative keepLast,
        // keep is 0 and every unpinned revision is deleted.
        var keep = Math.Max(0, keepLast - pins.Count);

        // Unpinned revisions are ordered newest first, and everything after the first keep rows is
        // collected by id before being deleted.
        var obsolete = await Set
            .Where(item => item.EntityType == entityType
                           && item.EntityId == entityId
                           && !pins.Contains(item.Id))
            .OrderByDescending(item => item.RevisionNumber)
            .Skip(keep)
            .Select(item => item.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Returning early avoids a delete round trip when nothing exceeds the quota.
        if (obsolete.Count == 0)
        {
            return 0;
        }

        return await Set.Where(item => obsolete.Contains(item.Id)).ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RevisionTypeStat>> GetStatisticsAsync(
        CancellationToken cancellationToken = default)
    {
        // The nullable casts let Min and Max carry creation times per type in a single grouped
        // query.
        var totals = await Set.AsNoTracking()
            .GroupBy(item => item.EntityType)
            .Select(group => new
            {
                EntityType = group.Key,
                RevisionCount = group.Count(),
                Oldest = group.Min(item => (DateTimeOffset?)item.CreatedOnUtc),
                Newest = group.Max(item => (DateTimeOffset?)item.CreatedOnUtc)
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // A second query counts distinct entity ids per type; types absent from this map get 0
        // through GetValueOrDefault below.
        var entityMap = (await Set.AsNoTracking()
                .Select(item => new { item.EntityType, item.EntityId })
                .Distinct()
                .GroupBy(item => item.EntityType)
                .Select(group => new { EntityType = group.Key, EntityCount = group.Count() })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false))
            .ToDictionary(item => item.EntityType, item => item.EntityCount);

        // Sorting by revision count is done in memory after both queries have completed.
        return totals
            .Select(total => new RevisionTypeStat(
                total.EntityType,
                entityMap.GetValueOrDefault(total.EntityType),
                total.RevisionCount,
                total.Oldest,
                total.Newest))
            .OrderByDescending(stat => stat.RevisionCount)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<int> PurgeAsync(RevisionPurgeOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        var removed = 0;

        // The age phase runs only for a positive MaxAgeDays, with pins collected from every
        // provider across all types and entities.
        if (options.MaxAgeDays is { } maxAgeDays and > 0)
        {
            var pins = await CollectPinsAsync(null, null, null, cancellationToken).ConfigureAwait(false);
            // With MaxAgeDays 30, revisions created strictly earlier than 30 days before now are
            // removed.
            var cutoff = clock.UtcNow.AddDays(-maxAgeDays);
            removed += await Set
                .Where(item => item.CreatedOnUtc < cutoff && !pins.Contains(item.Id))
                .ExecuteDeleteAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        // The keep-last phase runs after the age phase, so only documents still holding more than
        // keep revisions are pruned.
        if (options.KeepLast is { } keepLast and > 0)
        {
            var keep = keepLast;
            var documents = await Set.AsNoTracking()
                .GroupBy(item => new { item.EntityType, item.EntityId })
                .Where(group => group.Count() > keep)
                .Select(group => new { group.Key.EntityType, group.Key.EntityId })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Documents are pruned one at a time, and each call collects pins again for that
            // entity alone.
            foreach (var document in documents)
            {
                removed += await PruneAsync(document.EntityType, document.EntityId, keep, null, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // The total adds the rows removed by both phases.
        return removed;
    }

    /// <inheritdoc />
    public async Task<int> DeleteAllAsync(string? entityType = null, CancellationToken cancellationToken = default)
    {
        // A blank entityType means all types, so every provider contributes pins; otherwise only
        // providers with that exact type do.
        var pins = await CollectPinsAsync(
            string.IsNullOrWhiteSpace(entityType) ? null : entityType, null, null, cancellationToken).ConfigureAwait(false);

        // Without a type filter, every unpinned revision of every type is deleted.
        var query = Set.Where(item => !pins.Contains(item.Id));
        if (!string.IsNullOrWhiteSpace(entityType))
        {
            query = query.Where(item => item.EntityType == entityType);
        }

        return await query.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task<int> DeleteEntityHistoriesAsync(
        string entityType,
        IReadOnlyCollection<Guid> entityIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entityIds);

        // Empty GUIDs and duplicate ids are dropped before the database is queried.
        var ids = entityIds.Where(id => id != Guid.Empty).Distinct().ToList();
        // A blank type or an empty id list returns 0 without touching the database; pins are never
        // consulted in this method.
        if (string.IsNullOrWhiteSpace(entityType) || ids.Count == 0)
        {
            return Task.FromResult(0);
        }

        return Set.Where(item => item.EntityType == entityType && ids.Contains(item.EntityId))
            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// شناسهٔ نسخه\u200cهایی را که «جاری» تلقی می\u200cشوند از پین\u200cهای داده\u200cشده و
    /// <see cref="IRevisionPinProvider"/>\u200cهای ثبت\u200cشده ادغام می\u200cکند.
    /// </summary>
    private async Task<HashSet<Guid>> CollectPinsAsync(
        string? entityType,
        Guid? entityId,
        IReadOnlyCollection<Guid>? suppliedPins,
        CancellationToken cancellationToken)
    {
        // Supplied pins are copied into a new set, so merging provider results never changes the
        // caller's collection.
        var pins = suppliedPins is { Count: > 0 } ? new HashSet<Guid>(suppliedPins) : new HashSet<Guid>();

        foreach (var provider in pinProviders)
        {
            // A null type accepts every provider; otherwise the match is ordinal and
            // case-sensitive.
            if (entityType is null || string.Equals(provider.EntityType, entityType, StringComparison.Ordinal))
            {
                // A given entity id selects the per-entity overload; without one, the provider
                // reports pins across all its entities.
                var reported = entityId is { } id
                    ? await provider.GetPinnedRevisionIdsAsync(id, cancellationToken).ConfigureAwait(false)
                    : await provider.GetPinnedRevisionIdsAsync(cancellationToken).ConfigureAwait(false);

                pins.UnionWith(reported);
            }
        }

        return pins;
    }

    /// <summary>
    /// Cuts a string to its first max characters, so a 450-character label keeps 400; null, empty
    /// and shorter values come back unchanged.
    /// </summary>
    private static string? Trim(string? value, int max) =>
        value is { Length: > 0 } && value.Length > max ? value[..max] : value;

    /// <summary>
    /// Produces 64 lowercase hex characters from the UTF-8 bytes, so any whitespace or key-order
    /// change in the JSON produces a different hash and therefore a new revision.
    /// </summary>
    private static string Hash(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
}
