using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvavel.Framework.Core.Workflows;

/// <summary>The one JSON form of graphs and node settings: camelCase, enums by name.</summary>
public static class WorkflowGraphJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    public static string Serialize(WorkflowGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        return JsonSerializer.Serialize(graph, Options);
    }

    /// <summary>The graph in the JSON; blank or unreadable JSON gives an empty graph.</summary>
    public static WorkflowGraph Deserialize(string? json)
    {
        TryDeserialize(json, out var graph);
        return graph;
    }

    /// <summary>False for blank or unreadable JSON, which still yields an empty graph.</summary>
    public static bool TryDeserialize(string? json, [NotNull] out WorkflowGraph graph)
    {
        graph = new WorkflowGraph();
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }
        try
        {
            if (JsonSerializer.Deserialize<WorkflowGraph>(json, Options) is { } parsed)
            {
                // JSON nulls, for the lists or inside them, read as absent so compiling never meets a null.
                graph = new WorkflowGraph
                {
                    Nodes = [.. (parsed.Nodes ?? []).Where(node => node is not null)],
                    Edges = [.. (parsed.Edges ?? []).Where(edge => edge is not null)],
                    StartNodeId = parsed.StartNodeId,
                    Variables = [.. (parsed.Variables ?? []).Where(variable => variable is not null)],
                };
                return true;
            }
        }
        catch (JsonException)
        {
        }
        return false;
    }

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new JsonStringEnumConverter());
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
