namespace Zenvavel.Framework.Core.Workflows;

/// <summary>Describes one activity a workflow step can run, for the registry, compiler and editor.</summary>
public sealed class WorkflowActivityDescriptor
{
    /// <summary>The stable activity name, e.g. <c>core.condition</c>.</summary>
    public required string Name { get; init; }

    public required string DisplayName { get; init; }

    public string Description { get; init; } = string.Empty;

    public string Category { get; init; } = "general";

    public string? Icon { get; init; }

    /// <summary>The <see cref="IWorkflowActivity"/> type resolved to run a step.</summary>
    public required Type ActivityType { get; init; }

    /// <summary>The settings type node settings bind to; it needs a public parameterless constructor.</summary>
    public Type? SettingsType { get; init; }

    public IReadOnlyList<WorkflowPort> Ports { get; init; } = [WorkflowPort.Default];

    /// <summary>A run can begin at this activity.</summary>
    public bool IsTrigger { get; init; }

    /// <summary>The step can stop the run and wait for input or time.</summary>
    public bool CanSuspend { get; init; }

    /// <summary>The step acts outside the run (sends, writes); test runs simulate it.</summary>
    public bool HasSideEffects { get; init; }

    /// <summary>The permission an editor needs to place this activity.</summary>
    public string? RequiredPermission { get; init; }

    /// <summary>The module that provides the activity.</summary>
    public string? Owner { get; init; }

    /// <summary>The variables the step writes for later steps.</summary>
    public IReadOnlyList<WorkflowVariableDeclaration> Produces { get; init; } = [];
}
