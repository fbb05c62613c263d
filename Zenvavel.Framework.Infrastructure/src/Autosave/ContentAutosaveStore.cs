/*
 * Keeps one autosave draft per user, entity type and entity id in the ContentAutosave table.
 * SaveAsync inserts or updates that row, but skips the write when both the SHA-256 hash of the
 * snapshot and the base row version match the stored ones. GetAsync reads the draft back,
 * GetNoticeAsync decides whether the editor should be told a draft exists, and DiscardAsync
 * deletes it. Every method filters on the current user's id; saving without one throws, while the
 * read and delete paths return null or do nothing.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Autosave;

namespace Zenvavel.Framework.Infrastructure.Autosave;

/// <summary>Per-user autosave over the application database's <see cref="ContentAutosave"/> table.</summary>
/// <param name="dbContext">Any context mapping that table.</param>
/// <param name="clock">Source of save times.</param>
/// <param name="currentUser">Identifies the user whose draft is saved.</param>
public sealed class ContentAutosaveStore(DbContext dbContext, IClock clock, ICurrentUser currentUser) : IContentAutosaveStore
{
    private DbSet<ContentAutosave> Set => dbContext.Set<ContentAutosave>();

    /// <inheritdoc />
    public async Task<ContentAutosaveResult> SaveAsync(ContentAutosaveRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Drafts are keyed by user, so an anonymous save cannot be stored.
        var userId = currentUser.UserId ?? throw new InvalidOperationException("An authenticated user is required to autosave.");
        var hash = Hash(request.SnapshotJson);
        // This query is tracked, so the property changes in the update branch are written by the
        // later SaveChangesAsync.
        var row = await Set.FirstOrDefaultAsync(
            item => item.EntityType == request.EntityType && item.EntityId == request.EntityId && item.UserId == userId,
            cancellationToken).ConfigureAwait(false);

        // Hash emits lowercase hex, so the case-insensitive compare also matches stored values;
        // the row version is compared byte by byte, and a change in either one forces a rewrite.
        if (row is not null
            && string.Equals(row.ContentHash, hash, StringComparison.OrdinalIgnoreCase)
            && row.BaseRowVersion.SequenceEqual(request.BaseRowVersion))
        {
            // Unchanged content against the same base — an idempotent repeat.
            return new ContentAutosaveResult(row.UpdatedOnUtc, Unchanged: true);
        }

        // The time is read once so the stored row and the returned result carry the same
        // timestamp.
        var now = clock.UtcNow;
        if (row is null)
        {
            row = new ContentAutosave
            {
                EntityType = request.EntityType, EntityId = request.EntityId, UserId = userId,
                BaseRowVersion = request.BaseRowVersion, SnapshotJson = request.SnapshotJson, ContentHash = hash, UpdatedOnUtc = now
            };
            Set.Add(row);
        }
        else
        {
            row.BaseRowVersion = request.BaseRowVersion;
            row.SnapshotJson = request.SnapshotJson;
            row.ContentHash = hash;
            row.UpdatedOnUtc = now;
        }

        // One SaveChangesAsync covers both the insert and the update branch.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new ContentAutosaveResult(now);
    }

    /// <inheritdoc />
    public Task<ContentAutosaveEntry?> GetAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default)
    {
        var userId = currentUser.UserId;
        // With no user, a completed null task is returned and no query runs.
        return userId is null
            ? Task.FromResult<ContentAutosaveEntry?>(null)
            : Set.AsNoTracking()
                .Where(item => item.EntityType == entityType && item.EntityId == entityId && item.UserId == userId.Value)
                .Select(item => new ContentAutosaveEntry(item.SnapshotJson, item.BaseRowVersion, item.ContentHash, item.UpdatedOnUtc))
                .FirstOrDefaultAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<ContentAutosaveNotice?> GetNoticeAsync(
        string entityType,
        Guid entityId,
        DateTimeOffset? savedModifiedOnUtc,
        byte[] baseRowVersion,
        CancellationToken cancellationToken = default)
    {
        var userId = currentUser.UserId;
        if (userId is null)
        {
            return null;
        }

        var row = await Set.AsNoTracking()
            .Where(item => item.EntityType == entityType && item.EntityId == entityId && item.UserId == userId.Value)
            .Select(item => new { item.UpdatedOnUtc, item.BaseRowVersion })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // && binds tighter than ||, so no notice is given only when there is no draft, or when a
        // saved time is given, the draft is not newer and the base matches; for example, saved at
        // 10:00, draft at 09:58, same version gives null, while a null saved time always gives a
        // notice.
        if (row is null || savedModifiedOnUtc.HasValue && row.UpdatedOnUtc <= savedModifiedOnUtc.Value && row.BaseRowVersion.SequenceEqual(baseRowVersion))
        {
            return null;
        }

        // The flag is true when the draft was built on a different row version than the one now
        // loaded.
        return new ContentAutosaveNotice(row.UpdatedOnUtc, !row.BaseRowVersion.SequenceEqual(baseRowVersion));
    }

    /// <inheritdoc />
    public async Task DiscardAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default)
    {
        var userId = currentUser.UserId;
        if (userId is null)
        {
            return;
        }

        // ExecuteDeleteAsync deletes in the database directly, without loading rows or the change
        // tracker; when there is no matching draft, nothing is deleted.
        await Set.Where(item => item.EntityType == entityType && item.EntityId == entityId && item.UserId == userId.Value)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Produces 64 lowercase hex characters from the UTF-8 bytes of the snapshot.
    /// </summary>
    private static string Hash(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
}
