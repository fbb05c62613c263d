/*
 * Carries what a host invocation resolved to: an action plus the step, redirect, finish data or
 * variables that go with it.
 */
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Web.Workflows;

/// <summary>
/// The translated outcome of one host invocation.
/// </summary>
public sealed class WorkflowHostResult
{
    public required WorkflowHostAction Action { get; init; }

    public WorkflowRunPageModel? Step { get; init; }

    public string? RedirectUrl { get; init; }

    public WorkflowRunFinishedModel? Finished { get; init; }

    public WorkflowVariables? Variables { get; init; }

    /// <summary>
    /// Null whenever no finished model is set.
    /// </summary>
    public string? Outcome => Finished?.Outcome;

    /// <summary>
    /// Shared NotAvailable instance with every optional member null.
    /// </summary>
    internal static WorkflowHostResult None { get; } = new() { Action = WorkflowHostAction.NotAvailable };
}
