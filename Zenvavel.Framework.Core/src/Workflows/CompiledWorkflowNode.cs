namespace Zenvavel.Framework.Core.Workflows;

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
