/*
 * Holds one workflow definition: its kind, name, series id and version number, publish status and
 * time, warning count, and its graph stored as JSON text. It also carries creation, modification
 * and deletion stamps and a row-version byte array.
 */
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Domain;

[AuditedEntity]
public sealed class WorkflowDefinition : Entity, IAuditable, ISoftDelete, ISiteScoped
{
    public required string Kind { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }
    public Guid SeriesId { get; set; }
    /// <summary>
    /// A new definition starts at version 1 unless the caller sets another number.
    /// </summary>
    public int Version { get; set; } = 1;
    public WorkflowDefinitionStatus Status { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset? PublishedOnUtc { get; set; }
    public Guid? PublishedById { get; set; }
    public int WarningCount { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object, so a definition that has no graph yet still holds
    /// parseable JSON.
    /// </summary>
    public string GraphJson { get; set; } = "{}";
    public DateTimeOffset CreatedOnUtc { get; set; }
    public Guid? CreatedById { get; set; }
    public DateTimeOffset? ModifiedOnUtc { get; set; }
    public Guid? ModifiedById { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedOnUtc { get; set; }
    public byte[] RowVersion { get; set; }
}
