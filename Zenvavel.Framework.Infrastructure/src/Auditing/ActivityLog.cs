using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Framework.Infrastructure.Auditing;

/// <summary>
/// One human-meaningful action in the user-facing activity log. Unlike <see cref="EntityAuditLog"/>
/// (a before/after diff of every audited write), an activity row is a deliberate product event: it has a
/// friendly <see cref="Action"/> verb, a target, and an optional comment.
/// <para>
/// Site-scoped (see <see cref="ISiteRecorded"/>). Like the diff log, there is no soft delete and no
/// concurrency token — an activity row is an immutable, append-only record.
/// </para>
/// </summary>
public sealed class ActivityLog : ISiteRecorded
{
    /// <summary>Version-7 identifier.</summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();

    /// <summary>
    /// The verb describing what happened, e.g. <c>content.status.published</c>. Required and bounded so
    /// the feed can be filtered by action.
    /// </summary>
    public required string Action { get; set; }

    /// <summary>The entity type acted on, when the action has one target.</summary>
    public string? TargetType { get; set; }

    /// <summary>The acted-on entity's identifier, or <c>null</c> for an action with no single target.</summary>
    public string? TargetId { get; set; }

    /// <summary>Optional free text the actor attached — a publish note, a rejection reason.</summary>
    public string? Comment { get; set; }

    /// <summary>The acting user's identifier; <c>null</c> for system or anonymous work.</summary>
    public Guid? UserId { get; set; }

    /// <summary>The acting user's login name, denormalized so the feed survives account lifecycle.</summary>
    public string? UserName { get; set; }

    /// <summary>The remote address the action was made from.</summary>
    public string? IpAddress { get; set; }

    /// <summary>The browser/client identifier.</summary>
    public string? UserAgent { get; set; }

    /// <summary>A per-request or per-message identifier tying the row to a wider trace.</summary>
    public string? CorrelationId { get; set; }

    /// <summary>When the action happened.</summary>
    public DateTimeOffset CreatedOnUtc { get; set; }
}
