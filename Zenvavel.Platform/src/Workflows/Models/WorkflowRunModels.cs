using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Models;

/// <summary>
/// View model for the workflow-run queue. Shows every run of any kind with its
/// lifecycle state, so dormant or faulted runs are discoverable and their recovery
/// action reachable.
/// </summary>
public sealed class WorkflowRunListModel
{
    /// <summary>The (optionally filtered) page of runs.</summary>
    public required PagedResult<WorkflowRunListItem> Runs { get; init; }

    /// <summary>Run count per lifecycle status.</summary>
    public IReadOnlyDictionary<WorkflowInstanceStatus, int> Counts { get; init; } =
        new Dictionary<WorkflowInstanceStatus, int>();

    /// <summary>The selectable workflow kinds for the kind filter.</summary>
    public IReadOnlyList<(string, string)> Kinds { get; init; } = [];

    /// <summary>The kind the list is restricted to; null for every workflow.</summary>
    public string? Kind { get; init; }

    /// <summary>
    /// The lifecycle status the list is restricted to, when set.
    /// </summary>
    public WorkflowInstanceStatus? Status { get; init; }

    /// <summary>The free-text search term narrowing the runs.</summary>
    public string? Search { get; init; }

    /// <summary>
    /// Unlike the other members this is settable after construction, so it can be assigned once the
    /// model is built.
    /// </summary>
    public bool CanManageRuns { get; set; }
}

/// <summary>
/// One row of <see cref="WorkflowRunListModel"/>: a lean projection of a run header
/// with its step count.
/// </summary>
public sealed record WorkflowRunListItem(
    Guid Id,
    string DefinitionKey,
    int DefinitionVersion,
    WorkflowInstanceStatus Status,
    string? CurrentNodeId,
    string? WaitingFor,
    string? Outcome,
    string? FaultMessage,
    string? CorrelationKey,
    DateTimeOffset StartedOnUtc,
    DateTimeOffset? CompletedOnUtc,
    int TotalSteps);

/// <summary>
/// View model for one workflow-run detail page — the operator-facing diagnostic
/// view. Explains a run's live state through its execution journal and outbox
/// effects. Variable VALUES are deliberately absent: they are untyped and may carry
/// personal data, so the page surfaces only a notice.
/// </summary>
public sealed class WorkflowRunDetailModel
{
    /// <summary>
    /// Static text shown in place of variable values; the model itself carries no variable data at
    /// all.
    /// </summary>
    public static string VariablesNotice => "متغیرهای اجرا در این صفحه نمایش داده نمی‌شوند؛ ممکن است حاوی اطلاعات شخصی باشند.";

    /// <summary>
    /// The run's own identifier; DefinitionId refers to the definition it runs.
    /// </summary>
    public required Guid Id { get; init; }

    public required Guid DefinitionId { get; init; }

    public required string DefinitionKey { get; init; }

    /// <summary>The display label of the definition's kind.</summary>
    public required string KindDisplayName { get; init; }

    /// <summary>
    /// Not required, so it stays zero when the builder leaves it unset.
    /// </summary>
    public int DefinitionVersion { get; init; }

    /// <summary>
    /// Defaults to the enum's zero value when not assigned.
    /// </summary>
    public WorkflowInstanceStatus Status { get; init; }

    public string? CurrentNodeId { get; init; }

    public string? WaitingFor { get; init; }

    public string? Outcome { get; init; }

    /// <summary>
    /// Only the detail view carries the fault code; a list row keeps just the message.
    /// </summary>
    public string? FaultCode { get; init; }

    public string? FaultMessage { get; init; }

    public string? CorrelationKey { get; init; }

    public DateTimeOffset StartedOnUtc { get; init; }

    public DateTimeOffset? CompletedOnUtc { get; init; }

    public DateTimeOffset? ExpiresOnUtc { get; init; }

    public int TotalSteps { get; init; }

    /// <summary>
    /// Settable after construction, as on the list model.
    /// </summary>
    public bool CanManageRuns { get; set; }

    /// <summary>The execution journal.</summary>
    public IReadOnlyList<WorkflowRunEntryItem> Journal { get; init; } = [];

    /// <summary>The run's outbox effects.</summary>
    public IReadOnlyList<WorkflowEffectOutboxItem> Effects { get; init; } = [];
}

/// <summary>
/// One execution-journal entry: an operator-safe record of what a run did at a node.
/// </summary>
public sealed record WorkflowRunEntryItem(
    string? NodeId,
    string Code,
    string? Message,
    DateTimeOffset OccurredOnUtc,
    int? ElapsedMilliseconds);

/// <summary>
/// One workflow outbox row: a queued effect with its lifecycle state.
/// </summary>
public sealed record WorkflowEffectOutboxItem(
    string Kind,
    string Status,
    int AttemptCount,
    string? LastError,
    DateTimeOffset CreatedOnUtc,
    DateTimeOffset? CompletedOnUtc);
