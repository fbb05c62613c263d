using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Models;

/// <summary>
/// View model for the form-based workflow editor. The page outcomes/variables are
/// presentation descriptors; stored nodes remain the source of truth.
/// </summary>
public sealed class WorkflowEditorModel
{
    public required Guid Id { get; init; }

    public required Guid SeriesId { get; init; }

    public required string Name { get; init; }

    public required string Kind { get; init; }

    public required string KindDisplayName { get; init; }

    public required int Version { get; init; }

    /// <summary>
    /// The row version is carried as text, so the editor form can hold it as a plain string field.
    /// </summary>
    public required string RowVersion { get; init; }

    public required WorkflowDefinitionStatus Status { get; init; }

    /// <summary>
    /// Kept apart from Status; the two are set independently of each other.
    /// </summary>
    public bool IsActive { get; init; }

    public bool CanPublish { get; init; }

    public IReadOnlyList<WorkflowOutcomeDescriptor> Outcomes { get; init; } = [];

    public IReadOnlyList<WorkflowVariableDeclaration> Provides { get; init; } = [];
}
