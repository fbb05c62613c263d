namespace Zenvavel.Framework.Core.Workflows;

/// <summary>A finished (or faulted) run's page.</summary>
public sealed class WorkflowRunFinishedModel
{
    public required string Kind { get; init; }

    public string? Outcome { get; init; }

    public bool IsFaulted { get; init; }

    public string? Message { get; init; }

    /// <summary>
    /// Null means no redirect URL is set.
    /// </summary>
    public string? RedirectUrl { get; init; }
}
