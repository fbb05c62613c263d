/*
 * Compiles stored workflow graphs into indexed, runnable form and caches the results per
 * definition version. Compile runs four steps in a fixed order: nodes are built first because the
 * id-to-index map they yield is needed by edge binding and start selection, and validation
 * inspects the finished tables last. Authoring problems are collected as diagnostics on the result
 * rather than stopping the compile. GetPublishedAsync loads a version through a short-lived scope,
 * compiles it, and shares one in-flight task among concurrent callers, while Invalidate drops
 * every cached version of a definition.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Infrastructure.Workflows;

/// <summary>
/// Turns stored graph JSON into a <see cref="CompiledWorkflow"/>: resolves node activities
/// against the registry, binds each node's settings into its declared settings type,
/// flattens ports and edges into target-indexed tables, and picks the start node. Runs at
/// publish/apply time and once per definition version when a run is picked up — never per
/// step. Definitions are immutable by version, so the cache holds an entry until its
/// definition is invalidated, and is cleared wholesale when it grows past its bound.
/// </summary>
internal sealed class WorkflowCompiler : IWorkflowCompiler
{
    /// <summary>
    /// Tasks are cached rather than finished results, so callers arriving while a compile is still
    /// running await that same task instead of starting their own.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid DefinitionId, int Version), Task<CompiledWorkflow?>> _cache = new();
    private readonly IWorkflowActivityRegistry _activities;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly WorkflowOptions _options;
    private readonly WorkflowValidator _validator;
    private readonly ILogger<WorkflowCompiler> _logger;

    public WorkflowCompiler(IWorkflowActivityRegistry activities, IServiceScopeFactory scopeFactory,
        WorkflowValidator validator, IOptions<WorkflowOptions> options, ILogger<WorkflowCompiler> logger)
    {
        _activities = activities;
        _scopeFactory = scopeFactory;
        _validator = validator;
        _logger = logger;
        // The options value is read once here, so the cache bound in force is the one present at
        // construction.
        _options = options.Value;
    }

    /// <summary>
    /// Settings are read with the same serializer options as the graph JSON itself.
    /// </summary>
    private static JsonSerializerOptions SettingsJson => WorkflowGraphJson.Options;

    /// <inheritdoc />
    public CompiledWorkflow Compile(WorkflowGraph graph, Guid definitionId, string definitionKey, int version)
    {
        ArgumentNullException.ThrowIfNull(graph);

        var diagnostics = new List<WorkflowDiagnostic>();
        // indexById maps a node id to its position in the compiled list, which can differ from its
        // position in the graph because skipped nodes leave no entry.
        var nodes = BuildNodes(graph, diagnostics, out var indexById);
        BindEdges(graph, nodes, indexById, diagnostics);
        var start = ResolveStart(graph, nodes, indexById, diagnostics);
        // Runs last because it needs the finished port tables and the chosen start, which may be
        // -1.
        _validator.Inspect(nodes, start, diagnostics);

        return new CompiledWorkflow(definitionId, definitionKey, version, nodes, start,
            graph.Variables, diagnostics);
    }

    /// <inheritdoc />
    public async ValueTask<CompiledWorkflow?> GetPublishedAsync(Guid definitionId, int version,
        CancellationToken cancellationToken = default)
    {
        var key = (definitionId, version);
        if (_cache.TryGetValue(key, out var cached))
        {
            return await cached.ConfigureAwait(false);
        }

        // Only the task GetOrAdd stores is handed to every caller; a task created here that loses
        // the race has its result ignored.
        var compiling = LoadAndCompileAsync(definitionId, version, cancellationToken);
        var winner = _cache.GetOrAdd(key, compiling);
        if (!ReferenceEquals(winner, compiling))
        {
            return await winner.ConfigureAwait(false);
        }

        try
        {
            var compiled = await compiling.ConfigureAwait(false);
            // A version that is not in the store is not cached, so a later call looks it up again.
            if (compiled is null)
            {
                _cache.TryRemove(key, out _);
            }
            else if (_cache.Count > _options.CompiledCacheSize)
            {
                // Clearing everything and re-adding only this key keeps the current result cached.
                // Example: with a bound of 2, a third version raises the count to 3, and
                // afterwards only that version remains.
                _cache.Clear();
                _cache.TryAdd(key, compiling);
            }
            return compiled;
        }
        catch
        {
            // A failed or cancelled load is removed so the next call retries. Callers already
            // awaiting the same task see the same exception, including a cancellation from the
            // caller that started it.
            _cache.TryRemove(key, out _);
            throw;
        }
    }

    public void Invalidate(Guid definitionId)
    {
        // Keys returns a snapshot, so removing entries while looping is allowed; every cached
        // version of the definition is dropped.
        foreach (var key in _cache.Keys)
        {
            if (key.DefinitionId == definitionId)
            {
                _cache.TryRemove(key, out _);
            }
        }
    }

    private async Task<CompiledWorkflow?> LoadAndCompileAsync(Guid definitionId, int version,
        CancellationToken cancellationToken)
    {
        // The cache outlives any one request, so it must not keep the store (and with it a
        // database connection) alive either. Each call opens and releases its own scope.
        using var scope = _scopeFactory.CreateScope();
        var record = await scope.ServiceProvider.GetRequiredService<IWorkflowDefinitionStore>()
            .FindVersionAsync(definitionId, version, cancellationToken).ConfigureAwait(false);
        if (record is null)
        {
            return null;
        }

        var graph = DeserializeGraph(record.GraphJson, _logger, definitionId);
        return Compile(graph, definitionId, record.Kind, record.Version);
    }

    internal static WorkflowGraph DeserializeGraph(string json, ILogger logger, Guid definitionId)
    {
        // The graph handed back by TryDeserialize is returned whether or not parsing succeeded;
        // the error is logged only when there was non-blank JSON that failed to parse.
        if (WorkflowGraphJson.TryDeserialize(json, out var graph) || string.IsNullOrWhiteSpace(json))
        {
            return graph;
        }

        logger.LogError("Workflow definition {DefinitionId} holds a graph that could not be read.", definitionId);
        return graph;
    }

    private List<CompiledWorkflowNode> BuildNodes(WorkflowGraph graph, List<WorkflowDiagnostic> diagnostics,
        out Dictionary<string, int> indexById)
    {
        var nodes = new List<CompiledWorkflowNode>(graph.Nodes.Count);
        indexById = new Dictionary<string, int>(graph.Nodes.Count, StringComparer.Ordinal);
        foreach (var authored in graph.Nodes)
        {
            if (string.IsNullOrWhiteSpace(authored.Id))
            {
                // Nodes without an id are dropped silently, since no edge could refer to them.
                continue;
            }

            // The first node with a given id is kept and later ones are reported and dropped.
            // Example: ids a, blank, a, b give a→0 and b→1, plus one duplicate error.
            if (!indexById.TryAdd(authored.Id, nodes.Count))
            {
                diagnostics.Add(WorkflowDiagnostic.Error("graph.duplicate_node_id",
                    "شناسهٔ «" + authored.Id + "» برای بیش از یک گره استفاده شده است.", authored.Id));
                continue;
            }

            nodes.Add(BuildNode(authored, diagnostics));
        }

        return nodes;
    }

    private CompiledWorkflowNode BuildNode(WorkflowNode authored, List<WorkflowDiagnostic> diagnostics)
    {
        var descriptor = _activities.Find(authored.Activity);
        if (descriptor is null)
        {
            diagnostics.Add(WorkflowDiagnostic.Error("node.activity_unknown",
                "ابزار «" + authored.Activity + "» شناخته نشد؛ شاید افزونهٔ آن غیرفعال شده باشد.", authored.Id));
            // The placeholder descriptor keeps the node in the graph so its edges still bind; at
            // run time it faults with a reason.
            descriptor = MissingActivity.DescriptorFor(authored.Activity);
        }

        var settings = BindSettings(authored, descriptor, diagnostics);

        var ports = ResolvePorts(descriptor, settings);
        var targets = new int[ports.Count];
        // -1 marks a port with no outgoing edge; BindEdges fills in target indexes later.
        Array.Fill(targets, -1);

        return new CompiledWorkflowNode(authored.Id,
            string.IsNullOrWhiteSpace(authored.Title) ? descriptor.DisplayName : authored.Title,
            descriptor, settings, ports, targets, authored.Enabled);
    }

    private static object? BindSettings(WorkflowNode authored, WorkflowActivityDescriptor descriptor,
        List<WorkflowDiagnostic> diagnostics)
    {
        var settingsType = descriptor.SettingsType;
        if (settingsType is null)
        {
            return null;
        }

        // A missing or JSON-null settings value yields a default instance of the settings type
        // instead of null.
        if (authored.Settings is not { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } settingsJson)
        {
            return Activator.CreateInstance(settingsType);
        }

        try
        {
            // JSON that deserializes to null also falls back to a default instance. Only
            // JsonException is caught, and it is reported as an error diagnostic.
            return JsonSerializer.Deserialize(settingsJson, settingsType, SettingsJson)
                   ?? Activator.CreateInstance(settingsType);
        }
        catch (JsonException exception)
        {
            diagnostics.Add(WorkflowDiagnostic.Error("node.settings_unreadable",
                "تنظیمات گره «" + (authored.Title ?? authored.Id) + "» قابل خواندن نیست: " + exception.Message, authored.Id));
            return Activator.CreateInstance(settingsType);
        }
    }

    /// <summary>
    /// An activity that computes its own ports from the administrator's settings wins over
    /// the static descriptor list; an empty answer falls back to the static list.
    /// </summary>
    private static IReadOnlyList<WorkflowPort> ResolvePorts(WorkflowActivityDescriptor descriptor, object? settings)
    {
        if (settings is IWorkflowPortSource source)
        {
            var ports = source.GetPorts();
            // A null or empty list from the settings falls back to the descriptor's ports.
            if (ports is { Count: > 0 })
            {
                return ports;
            }
        }
        return descriptor.Ports;
    }

    private static void BindEdges(WorkflowGraph graph, List<CompiledWorkflowNode> nodes,
        Dictionary<string, int> indexById, List<WorkflowDiagnostic> diagnostics)
    {
        foreach (var edge in graph.Edges)
        {
            if (string.IsNullOrWhiteSpace(edge.From) || !indexById.TryGetValue(edge.From, out var sourceIndex))
            {
                diagnostics.Add(WorkflowDiagnostic.Error("edge.source_missing",
                    "اتصالی از گره ناموجود «" + edge.From + "» تعریف شده است.", edge.From));
                continue;
            }

            var source = nodes[sourceIndex];
            // An edge with no port name is bound to the port named "out".
            var port = string.IsNullOrWhiteSpace(edge.Port) ? "out" : edge.Port!;
            if (!source.PortOrdinals.TryGetValue(port, out var ordinal))
            {
                // An unknown port is only a warning: the edge is skipped and the compile carries
                // on.
                diagnostics.Add(WorkflowDiagnostic.Warning("edge.port_unknown",
                    $"گره «{source.Title}» خروجی «{port}» ندارد؛ این اتصال نادیده گرفته می‌شود.",
                    source.Id, port));
                continue;
            }

            if (string.IsNullOrWhiteSpace(edge.To) || !indexById.TryGetValue(edge.To, out var targetIndex))
            {
                diagnostics.Add(WorkflowDiagnostic.Error("edge.target_missing",
                    $"اتصال خروجی «{port}» از «{source.Title}» به گره ناموجود «{edge.To}» می‌رود.",
                    source.Id, port));
                continue;
            }

            // The reference writes the target index straight into the node's PortTargets element,
            // so no copy has to be stored back.
            ref var slot = ref source.PortTargets[ordinal];
            if (slot >= 0)
            {
                // When one port has several edges, the first edge in graph order wins and each
                // later one draws a warning.
                diagnostics.Add(WorkflowDiagnostic.Warning("port.ambiguous",
                    $"از خروجی «{port}» گره «{source.Title}» بیش از یک اتصال خارج شده؛ فقط اولی دنبال می‌شود.",
                    source.Id, port));
                continue;
            }

            slot = targetIndex;
        }
    }

    private static int ResolveStart(WorkflowGraph graph, List<CompiledWorkflowNode> nodes,
        Dictionary<string, int> indexById, List<WorkflowDiagnostic> diagnostics)
    {
        // An explicit start id wins only if it names a kept node; an id that matches no node falls
        // through to trigger detection without a diagnostic.
        if (!string.IsNullOrWhiteSpace(graph.StartNodeId) && indexById.TryGetValue(graph.StartNodeId!, out var explicitStart))
        {
            return explicitStart;
        }

        var triggers = nodes.Select((node, index) => (Node: node, Index: index))
            .Where(entry => entry.Node.Descriptor.IsTrigger)
            .ToArray();
        if (triggers.Length == 1)
        {
            return triggers[0].Index;
        }

        // With several triggers, the first in node order starts the run and each of the others
        // gets a warning. Example: triggers at indexes 2 and 5 start at 2 and warn once about the
        // node at 5.
        if (triggers.Length > 1)
        {
            foreach (var ignored in triggers.Skip(1))
            {
                diagnostics.Add(WorkflowDiagnostic.Warning("graph.multiple_triggers",
                    $"بیش از یک گرهٔ شروع وجود دارد؛ «{triggers[0].Node.Title}» اجرا می‌شود و «{ignored.Node.Title}» نه.",
                    ignored.Node.Id));
            }
            return triggers[0].Index;
        }

        diagnostics.Add(WorkflowDiagnostic.Error("graph.no_start",
            nodes.Count == 0 ? "این ورک‌فلو هیچ گرهی ندارد." : "گرهٔ شروع مشخص نشده است؛ یک گرهٔ «شروع» به نمودار اضافه کنید."));
        // -1 means there is no start node; the validator and the CompiledWorkflow receive it as it
        // is.
        return -1;
    }
}
