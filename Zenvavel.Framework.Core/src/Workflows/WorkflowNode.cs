using System.Text.Json;

namespace Zenvavel.Framework.Core.Workflows;

public sealed class WorkflowNode
{
    public string Id { get; init; } = string.Empty;

    /// <summary>The activity name, e.g. <c>core.start</c>.</summary>
    public string Activity { get; init; } = string.Empty;

    public string? Title { get; init; }

    /// <summary>The activity's settings as authored, bound at compile time.</summary>
    public JsonElement? Settings { get; init; }

    public bool Enabled { get; init; } = true;

    public double X { get; init; }

    public double Y { get; init; }
}
