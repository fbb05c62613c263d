namespace Zenvavel.Framework.Core.Workflows;

/// <summary>A graph resolved for running: nodes by index, ports mapped to target indexes, the start chosen.</summary>
public sealed class CompiledWorkflow
{
    public CompiledWorkflow(
        Guid definitionId,
        string definitionKey,
        int version,
        IReadOnlyList<CompiledWorkflowNode> nodes,
        int startIndex,
        IReadOnlyList<WorkflowVariableDeclaration> variables,
        IReadOnlyList<WorkflowDiagnostic> diagnostics)
    {
        DefinitionId = definitionId;
        DefinitionKey = definitionKey;
        Version = version;
        Nodes = nodes ?? throw new ArgumentNullException(nameof(nodes));
        StartIndex = startIndex;
        Variables = variables ?? [];
        Diagnostics = diagnostics ?? [];
    }

    public Guid DefinitionId { get; }

    public string DefinitionKey { get; }

    public int Version { get; }

    public IReadOnlyList<CompiledWorkflowNode> Nodes { get; }

    /// <summary>The start node's index, or -1 when there is none.</summary>
    public int StartIndex { get; }

    public IReadOnlyList<WorkflowVariableDeclaration> Variables { get; }

    public IReadOnlyList<WorkflowDiagnostic> Diagnostics { get; }

    /// <summary>A graph runs only with a start node and no error diagnostic.</summary>
    public bool CanRun =>
        StartIndex >= 0 && StartIndex < Nodes.Count
        && Diagnostics.All(diagnostic => diagnostic.Severity != WorkflowDiagnosticSeverity.Error);
}

/// <summary>One node of a compiled graph.</summary>
public sealed class CompiledWorkflowNode
{
    public CompiledWorkflowNode(
        string id,
        string title,
        WorkflowActivityDescriptor descriptor,
        object? settings,
        IReadOnlyList<WorkflowPort> ports,
        int[] portTargets,
        bool enabled)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(ports);
        ArgumentNullException.ThrowIfNull(portTargets);
        if (portTargets.Length != ports.Count)
        {
            throw new ArgumentException("Each port needs exactly one target slot.", nameof(portTargets));
        }
        Id = id;
        Title = title;
        Descriptor = descriptor;
        Settings = settings;
        Ports = ports;
        PortTargets = portTargets;
        Enabled = enabled;
        var ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < ports.Count; index++)
        {
            ordinals.TryAdd(ports[index].Name, index);
        }
        PortOrdinals = ordinals;
    }

    public string Id { get; }

    public string Title { get; }

    public WorkflowActivityDescriptor Descriptor { get; }

    public string ActivityName => Descriptor.Name;

    /// <summary>The bound settings instance, or null when the activity has none.</summary>
    public object? Settings { get; }

    public IReadOnlyList<WorkflowPort> Ports { get; }

    /// <summary>The target node index per port, in port order; -1 for an unconnected port.</summary>
    public int[] PortTargets { get; }

    /// <summary>Port name (case-insensitive) to its index in <see cref="Ports"/>.</summary>
    public IReadOnlyDictionary<string, int> PortOrdinals { get; }

    public bool Enabled { get; }
}
