using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Framework.Infrastructure.Auditing;

/// <summary>
/// One record of a single entity change, captured by the audit interceptor at
/// save time and written in the same transaction as the change itself.
/// </summary>
public sealed class EntityAuditLog : ISiteRecorded
{
    /// <summary>
    /// Version 7 GUIDs are time-ordered, so ids sort roughly by creation.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();

    /// <summary>CLR name of the changed entity.</summary>
    public required string EntityType { get; set; }

    /// <summary>
    /// Key values joined with commas, or empty for a keyless entity.
    /// </summary>
    public required string EntityId { get; set; }

    /// <summary><see cref="Core.Auditing.AuditAction"/> name.</summary>
    public required string Action { get; set; }

    /// <summary>JSON array of <c>{ Name, Old, New }</c> per changed property.</summary>
    public required string Changes { get; set; }

    /// <summary>
    /// Taken from the audit plan of the changed type.
    /// </summary>
    public required string Origin { get; set; }

    /// <summary>
    /// Null when the current user has no id.
    /// </summary>
    public Guid? UserId { get; set; }

    public string? UserName { get; set; }

    public string? IpAddress { get; set; }

    public string? UserAgent { get; set; }

    public string? CorrelationId { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }
}
