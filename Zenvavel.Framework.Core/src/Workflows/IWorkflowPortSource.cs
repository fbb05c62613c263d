namespace Zenvavel.Framework.Core.Workflows;

/// <summary>Settings that compute their step's ports from what the administrator entered.</summary>
public interface IWorkflowPortSource
{
    IReadOnlyList<WorkflowPort> GetPorts();
}
