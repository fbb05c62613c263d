namespace Zenvavel.Framework.Core.Workflows;

/// <summary>Editor metadata for a workflow settings property.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class WorkflowFieldAttribute(WorkflowFieldKind kind = WorkflowFieldKind.Default) : Attribute
{
    public WorkflowFieldKind Kind { get; } = kind;

    /// <summary>Sort key; unannotated fields sort at 100.</summary>
    public int Order { get; set; } = 100;

    public string? Group { get; set; }

    public string? Help { get; set; }

    /// <summary><c>value:Label|value:Label</c>.</summary>
    public string? Options { get; set; }

    public int Rows { get; set; }
}
