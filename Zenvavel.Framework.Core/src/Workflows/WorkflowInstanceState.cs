namespace Zenvavel.Framework.Core.Workflows;

public enum WorkflowInstanceStatus
{
    Running,
    Suspended,
    Finished,
    Faulted,
}

/// <summary>A run as stored between steps.</summary>
public sealed record WorkflowInstanceState
{
    /// <summary>
    /// The properties are settable, so the state can be changed in place as well as copied with
    /// `with`.
    /// </summary>
    public Guid Id { get; set; }

    public Guid DefinitionId { get; set; }

    /// <summary>
    /// Defaults to empty rather than null.
    /// </summary>
    public string DefinitionKey { get; set; } = string.Empty;

    public int DefinitionVersion { get; set; }

    public WorkflowInstanceStatus Status { get; set; }

    public string? CurrentNodeId { get; set; }

    /// <summary>What a suspended run waits for.</summary>
    public string? WaitingFor { get; set; }

    /// <summary>The run's variables as (protected) JSON.</summary>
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

    /// <summary>The concurrency token read with the run.</summary>
    public byte[]? RowVersion { get; set; }

    /// <summary>
    /// The lease id and its expiry are stored together as a pair.
    /// </summary>
    public Guid? ExecutionLeaseId { get; set; }

    public DateTimeOffset? ExecutionLeaseExpiresOnUtc { get; set; }
}
