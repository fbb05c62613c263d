namespace Zenvavel.Framework.Core.Workflows;

/// <summary>A variable a workflow kind or activity provides to the steps after it.</summary>
public sealed record WorkflowVariableDeclaration
{
    public required string Name { get; init; }

    public string? DisplayName { get; init; }

    public string? Description { get; init; }
}
