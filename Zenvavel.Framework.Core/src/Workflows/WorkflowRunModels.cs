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
