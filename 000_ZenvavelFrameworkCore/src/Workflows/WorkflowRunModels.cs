using System.Text.Json.Nodes;

namespace Zenvavel.Framework.Core.Workflows;

/// <summary>A suspended run's page: the step's view and where to post it.</summary>
public sealed class WorkflowRunPageModel
{
    public Guid InstanceId { get; init; }

    public required string Kind { get; init; }

    public required string SubmitUrl { get; init; }

    /// <summary>The view's kind, e.g. <c>form</c> or <c>code</c>.</summary>
    public required string ViewKind { get; init; }

    public string? Title { get; init; }

    public string? Error { get; init; }

    public JsonObject View { get; init; } = new();
}

/// <summary>A finished (or faulted) run's page.</summary>
public sealed class WorkflowRunFinishedModel
{
    public required string Kind { get; init; }

    public string? Outcome { get; init; }

    public bool IsFaulted { get; init; }

    public string? Message { get; init; }

    public string? RedirectUrl { get; init; }
}

public static class WorkflowViewFactory
{
    /// <summary>
    /// The page for a step's view. Its kind and title come from the view; the error passed in wins
    /// over one the view carries. A view without a kind is a form.
    /// </summary>
    public static WorkflowRunPageModel Build(Guid instanceId, string kind, string submitUrl, JsonObject view, string? error)
    {
        ArgumentNullException.ThrowIfNull(view);
        return new WorkflowRunPageModel
        {
            InstanceId = instanceId,
            Kind = kind,
            SubmitUrl = submitUrl,
            ViewKind = Text(view, "kind") ?? "form",
            Title = Text(view, "title"),
            Error = string.IsNullOrWhiteSpace(error) ? Text(view, "error") : error,
            View = view,
        };
    }

    private static string? Text(JsonObject view, string name) =>
        view[name] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) ? text : null;
}
