using System.Text.Json.Nodes;

namespace Zenvavel.Framework.Core.Workflows;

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
