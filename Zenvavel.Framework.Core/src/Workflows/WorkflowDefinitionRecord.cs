/*
 * Holds one stored version of a workflow definition: its kind, name, version number, status, graph
 * as JSON and publication details.
 */
namespace Zenvavel.Framework.Core.Workflows;

public enum WorkflowDefinitionStatus
{
    Draft,
    Active,
    Superseded,
}

/// <summary>One stored version of a workflow definition.</summary>
public sealed class WorkflowDefinitionRecord
{
    public Guid Id { get; init; }

    public required string Kind { get; init; }

    public required string Name { get; init; }

    public string? Description { get; init; }

    public int Version { get; init; }

    public WorkflowDefinitionStatus Status { get; init; }

    /// <summary>
    /// Defaults to an empty JSON object, so an unset graph is still valid JSON.
    /// </summary>
    public string GraphJson { get; init; } = "{}";

    public bool IsActive { get; init; }

    public DateTimeOffset CreatedOnUtc { get; init; }

    public DateTimeOffset? PublishedOnUtc { get; init; }

    public Guid? PublishedById { get; init; }

    public byte[]? RowVersion { get; init; }
}
