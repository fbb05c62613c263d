using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Framework.Infrastructure.Autosave;

/// <summary>
/// One autosave snapshot per (entity, user). EntityType is a free string key, so the
/// same table serves Content (and future entity types) with no extra tables.
/// </summary>
public sealed class ContentAutosave : ISiteScoped
{
    /// <summary>
    /// Version 7 GUIDs are time-ordered, so new keys sort after existing ones.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();

    public required string EntityType { get; set; }

    public Guid EntityId { get; set; }

    public Guid UserId { get; set; }

    /// <summary>
    /// This is required, and the model limits it to 128 bytes.
    /// </summary>
    public required byte[] BaseRowVersion { get; set; }

    public required string SnapshotJson { get; set; }

    public required string ContentHash { get; set; }

    public DateTimeOffset UpdatedOnUtc { get; set; }
}
