namespace Zenvavel.Platform.Features.Workflows.Domain;

/// <summary>Effect delivery lifecycle.</summary>
public enum WorkflowEffectOutboxStatus
{
    /// <summary>Awaiting dispatch.</summary>
    Pending = 0,

    /// <summary>Claimed by the local dispatcher and presently executing.</summary>
    Processing = 1,

    /// <summary>Applied once.</summary>
    Completed = 2,

    /// <summary>Retries exhausted; surfaced as an actionable failure rather than retried silently.</summary>
    Failed = 3,
}
