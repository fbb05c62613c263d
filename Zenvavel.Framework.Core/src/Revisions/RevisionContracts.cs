using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Revisions;

/// <summary>A snapshot of a content item to keep in its history.</summary>
public sealed record RevisionCaptureRequest
{
    /// <summary>Kind of content, e.g. "page" or "post".</summary>
    public required string EntityType { get; init; }

    public required Guid EntityId { get; init; }

    public required string SnapshotJson { get; init; }

    /// <summary>Why the snapshot was taken (a key such as "save" or "publish").</summary>
    public required string Reason { get; init; }

    public string? Label { get; init; }

    /// <summary>When set, older revisions beyond this many are pruned after the capture.</summary>
    public int? KeepLast { get; init; }

    /// <summary>Revisions pruning must keep whatever their age.</summary>
    public IReadOnlyCollection<Guid>? PinnedRevisionIds { get; init; }
}

/// <summary>The revision a capture produced, or the latest one when the snapshot was unchanged (<paramref name="Persisted"/> false).</summary>
public sealed record RevisionCaptureResult(Guid RevisionId, int RevisionNumber, bool Persisted);

/// <summary>One revision in a content item's history, without its snapshot.</summary>
public sealed record RevisionEntry(
    Guid Id,
    string EntityType,
    Guid EntityId,
    int RevisionNumber,
    string Reason,
    string? Label,
    DateTimeOffset CreatedOnUtc,
    Guid? CreatedById);

/// <summary>How many revisions one kind of content holds, and their age range.</summary>
public sealed record RevisionTypeStat(
    string EntityType,
    int EntityCount,
    int RevisionCount,
    DateTimeOffset? OldestOnUtc,
    DateTimeOffset? NewestOnUtc);

/// <summary>A site-wide clean-up: null or non-positive values skip that rule.</summary>
public sealed record RevisionPurgeOptions
{
    /// <summary>Keep this many newest revisions per item.</summary>
    public int? KeepLast { get; init; }

    /// <summary>Remove revisions older than this many days.</summary>
    public int? MaxAgeDays { get; init; }
}

/// <summary>Revision history of content items. Pinned revisions (e.g. the published one) are never deleted.</summary>
public interface IContentRevisionStore
{
    Task<RevisionCaptureResult> CaptureAsync(RevisionCaptureRequest request, CancellationToken cancellationToken = default);

    /// <summary>Newest first.</summary>
    Task<IReadOnlyList<RevisionEntry>> GetHistoryAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default);

    Task<int> CountAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default);

    Task<RevisionEntry> GetAsync(Guid revisionId, CancellationToken cancellationToken = default);

    Task<string?> GetSnapshotJsonAsync(Guid revisionId, CancellationToken cancellationToken = default);

    Task<Result> DeleteAsync(string entityType, Guid entityId, Guid revisionId, IReadOnlyCollection<Guid>? pinnedIds = null,
        CancellationToken cancellationToken = default);

    /// <summary>Deletes an item's whole history but its pinned revisions; the value is how many went.</summary>
    Task<int> ClearAsync(string entityType, Guid entityId, IReadOnlyCollection<Guid>? pinnedIds = null,
        CancellationToken cancellationToken = default);

    /// <summary>Keeps the newest <paramref name="keepLast"/> revisions and the pinned ones.</summary>
    Task<int> PruneAsync(string entityType, Guid entityId, int keepLast, IReadOnlyCollection<Guid>? pinnedIds = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RevisionTypeStat>> GetStatisticsAsync(CancellationToken cancellationToken = default);

    Task<int> PurgeAsync(RevisionPurgeOptions options, CancellationToken cancellationToken = default);

    /// <summary>Deletes every unpinned revision, of one kind of content or (null) of all.</summary>
    Task<int> DeleteAllAsync(string? entityType = null, CancellationToken cancellationToken = default);

    /// <summary>Deletes the histories of items that are gone.</summary>
    Task<int> DeleteEntityHistoriesAsync(string entityType, IReadOnlyCollection<Guid> entityIds, CancellationToken cancellationToken = default);
}

/// <summary>Tells the revision store which revisions of one kind of content are in use and must be kept.</summary>
public interface IRevisionPinProvider
{
    string EntityType { get; }

    Task<IReadOnlySet<Guid>> GetPinnedRevisionIdsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlySet<Guid>> GetPinnedRevisionIdsAsync(Guid entityId, CancellationToken cancellationToken = default);
}
