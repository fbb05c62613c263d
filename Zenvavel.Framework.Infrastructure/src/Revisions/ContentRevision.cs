using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Framework.Infrastructure.Revisions;

/// <summary>
/// One snapshot of an editable entity, for rollback. <c>ContentHash</c> identifies the snapshot's
/// content while <c>Label</c> marks named checkpoints.
/// </summary>
public sealed class ContentRevision : ISiteScoped
{
    /// <summary>V7 for time-ordered, insert-friendly ids.</summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();

    /// <summary>The kind of entity, e.g. "Page" or "Post".</summary>
    public required string EntityType { get; set; }

    /// <summary>
    /// Together with EntityType, this identifies the entity the revision belongs to, and
    /// RevisionNumber counts within that pair.
    /// </summary>
    public Guid EntityId { get; set; }

    /// <summary>1, 2, 3…, per entity.</summary>
    public int RevisionNumber { get; set; }

    /// <summary>Why the revision was taken.</summary>
    public required string Reason { get; set; }

    /// <summary>Optional name of a restore point.</summary>
    public string? Label { get; set; }

    /// <summary>The editable model, serialised to JSON.</summary>
    public required string SnapshotJson { get; set; }

    /// <summary>Hash of <see cref="SnapshotJson"/>.</summary>
    public required string ContentHash { get; set; }

    /// <summary>
    /// Has no initialiser, so an unassigned value stays default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset CreatedOnUtc { get; set; }

    /// <summary>
    /// Null when no creator is recorded.
    /// </summary>
    public Guid? CreatedById { get; set; }
}
