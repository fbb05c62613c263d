namespace Zenvavel.Framework.Core.Workflows;

/// <summary>A named exit of a workflow step; edges leave from ports.</summary>
public sealed record WorkflowPort(string Name, string DisplayName, string Description = "")
{
    /// <summary>The single exit most steps have.</summary>
    public static WorkflowPort Default { get; } = new("out", "ادامه");

    public static WorkflowPort True { get; } = new("true", "بله");

    public static WorkflowPort False { get; } = new("false", "خیر");
}
