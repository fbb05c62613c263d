namespace Zenvavel.Framework.Core.Workflows;

/// <summary>Leads from a port of one node to another node.</summary>
public sealed class WorkflowEdge
{
    public string From { get; init; } = string.Empty;

    public string? Port { get; init; }

    public string To { get; init; } = string.Empty;
}
