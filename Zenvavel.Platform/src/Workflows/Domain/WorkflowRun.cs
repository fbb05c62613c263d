/*
 * Persisted state of one workflow run: the definition and version it executes, its status and
 * current node, its variables as JSON, and its outcome or fault. Entries and Effects hold the
 * run's log lines and outbox effects, both deleted with the run.
 */
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Domain;

public sealed class WorkflowRun : Entity, ISiteScoped
{
    public Guid DefinitionId { get; set; }

    public required string DefinitionKey { get; set; }

    public int DefinitionVersion { get; set; }

    public WorkflowInstanceStatus Status { get; set; }

    public string? CurrentNodeId { get; set; }

    public string? WaitingFor { get; set; }

    /// <summary>
    /// Defaults to an empty JSON object, so a new run has parseable variables before any are set.
    /// </summary>
    public string VariablesJson { get; set; } = "{}";

    public string? Outcome { get; set; }

    public string? FaultCode { get; set; }

    public string? FaultMessage { get; set; }

    public Guid? UserId { get; set; }

    public string? CorrelationKey { get; set; }

    public string? IpHash { get; set; }

    public DateTimeOffset StartedOnUtc { get; set; }

    public DateTimeOffset? UpdatedOnUtc { get; set; }

    public DateTimeOffset? CompletedOnUtc { get; set; }

    public DateTimeOffset? ExpiresOnUtc { get; set; }

    public int TotalSteps { get; set; }

    public byte[]? RowVersion { get; set; }

    public Guid? ExecutionLeaseId { get; set; }

    public DateTimeOffset? ExecutionLeaseExpiresOnUtc { get; set; }

    public ICollection<WorkflowRunEntry> Entries { get; set; } = [];

    public ICollection<WorkflowEffectOutbox> Effects { get; set; } = [];
}
