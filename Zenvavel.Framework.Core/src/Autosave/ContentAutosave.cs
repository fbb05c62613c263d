namespace Zenvavel.Framework.Core.Autosave;

/// <summary>A user's unsaved draft of a content item, kept as a JSON snapshot.</summary>
public sealed record ContentAutosaveRequest
{
    /// <summary>Kind of content, e.g. "page" or "post".</summary>
    public required string EntityType { get; init; }

    public required Guid EntityId { get; init; }

    public required string SnapshotJson { get; init; }

    /// <summary>The row version of the saved item the draft was started from.</summary>
    public required byte[] BaseRowVersion { get; init; }
}

/// <summary>When the draft was saved; <paramref name="Unchanged"/> when it matched the stored one and nothing was written.</summary>
public sealed record ContentAutosaveResult(DateTimeOffset UpdatedOnUtc, bool Unchanged = false);

/// <summary>A stored draft.</summary>
public sealed record ContentAutosaveEntry(string SnapshotJson, byte[] BaseRowVersion, string ContentHash, DateTimeOffset UpdatedOnUtc);

/// <summary>Tells an editor a newer draft exists; <paramref name="BaseChanged"/> when the item was saved since the draft began.</summary>
public sealed record ContentAutosaveNotice(DateTimeOffset UpdatedOnUtc, bool BaseChanged);

/// <summary>The current user's autosaved drafts, one per content item.</summary>
public interface IContentAutosaveStore
{
    Task<ContentAutosaveResult> SaveAsync(ContentAutosaveRequest request, CancellationToken cancellationToken = default);

    Task<ContentAutosaveEntry?> GetAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default);

    /// <summary>A notice when the user's draft is newer than the saved item or was started from another version of it.</summary>
    Task<ContentAutosaveNotice?> GetNoticeAsync(string entityType, Guid entityId, DateTimeOffset? savedModifiedOnUtc, byte[] baseRowVersion,
        CancellationToken cancellationToken = default);

    Task DiscardAsync(string entityType, Guid entityId, CancellationToken cancellationToken = default);
}
