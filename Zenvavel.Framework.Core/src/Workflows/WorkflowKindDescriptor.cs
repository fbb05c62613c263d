namespace Zenvavel.Framework.Core.Workflows;

/// <summary>A kind of workflow a module runs (e.g. registration), with its editor defaults.</summary>
public sealed class WorkflowKindDescriptor
{
    public required string Key { get; init; }

    /// <summary>An alternative key for public URLs (<c>/flow/{slug}</c>).</summary>
    public string? Slug { get; init; }

    public required string DisplayName { get; init; }

    public string? Description { get; init; }

    public string? Icon { get; init; }

    /// <summary>The graph a new definition of this kind starts from.</summary>
    public Func<WorkflowGraph>? DefaultGraph { get; init; }

    /// <summary>Only one published version may be active at a time.</summary>
    public bool SingleActive { get; init; } = true;

    /// <summary>The site page that hosts runs of this kind, when it is not <c>/flow/{kind}</c>.</summary>
    public string? HostedUrl { get; init; }

    public IReadOnlyList<WorkflowOutcomeDescriptor> Outcomes { get; init; } = [];

    /// <summary>The variables a run of this kind starts with.</summary>
    public IReadOnlyList<WorkflowVariableDeclaration> Provides { get; init; } = [];
}
