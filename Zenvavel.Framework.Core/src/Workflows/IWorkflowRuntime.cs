using System.Text.Json.Nodes;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Workflows;

/// <summary>Starts, resumes and cancels workflow runs.</summary>
public interface IWorkflowRuntime
{
    Task<Result<WorkflowExecution>> StartAsync(WorkflowStartRequest request, CancellationToken cancellationToken = default);

    /// <summary>Continues a suspended run with input for what it waits for.</summary>
    Task<Result<WorkflowExecution>> ResumeAsync(Guid instanceId, string waitingFor, JsonObject input, WorkflowCallerInfo? caller, CancellationToken cancellationToken = default);

    Task<Result<WorkflowExecution>> GetCurrentAsync(Guid instanceId, CancellationToken cancellationToken = default);

    Task<Result> CancelAsync(Guid instanceId, string reason, CancellationToken cancellationToken = default);
}
