using System.Text.Json.Nodes;

namespace Zenvavel.Framework.Core.Workflows;

public sealed class WorkflowStartRequest
{
    /// <summary>The workflow kind; its active definition runs unless <see cref="DefinitionId"/> names one.</summary>
    public required string Kind { get; init; }

    public Guid? DefinitionId { get; init; }

    public JsonObject? Input { get; init; }

    public WorkflowCallerInfo? Caller { get; init; }

    public bool IsTestRun { get; init; }
}
