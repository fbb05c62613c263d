namespace Zenvavel.Framework.Core.Workflows;

/// <summary>Checks the shape of a compiled graph from its start node.</summary>
public sealed class WorkflowValidator
{
    /// <summary>
    /// Adds a warning for each node no run can reach and for each reachable step whose ports all
    /// lead nowhere, and an error for a loop a run could circle forever: one with no step that can
    /// suspend. Does nothing without a start node (the compiler has already reported that).
    /// </summary>
    public void Inspect(IReadOnlyList<CompiledWorkflowNode> nodes, int start, List<WorkflowDiagnostic> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(diagnostics);
        if (start < 0 || start >= nodes.Count)
        {
            return;
        }

        var reachable = new bool[nodes.Count];
        var pending = new Stack<int>();
        pending.Push(start);
        reachable[start] = true;
        while (pending.Count > 0)
        {
            foreach (var target in Targets(nodes[pending.Pop()], nodes.Count))
            {
                if (!reachable[target])
                {
                    reachable[target] = true;
                    pending.Push(target);
                }
            }
        }

        for (var index = 0; index < nodes.Count; index++)
        {
            var node = nodes[index];
            if (!reachable[index])
            {
                diagnostics.Add(WorkflowDiagnostic.Warning("node.unreachable",
                    "گره «" + node.Title + "» از شروع در دسترس نیست و هرگز اجرا نمی‌شود.", node.Id));
            }
            else if (node.Ports.Count > 0 && !Targets(node, nodes.Count).Any())
            {
                diagnostics.Add(WorkflowDiagnostic.Warning("node.dead_end",
                    "هیچ‌یک از خروجی‌های گره «" + node.Title + "» به گرهی وصل نیست؛ اجرا در این گره بدون نتیجه تمام می‌شود.", node.Id));
            }
        }

        foreach (var loop in LoopsWithoutSuspension(nodes, reachable))
        {
            diagnostics.Add(WorkflowDiagnostic.Error("graph.endless_loop",
                "گره «" + nodes[loop].Title + "» در حلقه‌ای است که هیچ گام منتظرماننده‌ای ندارد و ممکن است بی‌پایان تکرار شود.", nodes[loop].Id));
        }
    }

    private static IEnumerable<int> Targets(CompiledWorkflowNode node, int count) =>
        node.PortTargets.Where(target => target >= 0 && target < count);

    /// <summary>
    /// One node per reachable cycle made only of steps that cannot suspend. A depth-first walk
    /// over those steps finds every such cycle through its back edge.
    /// </summary>
    private static List<int> LoopsWithoutSuspension(IReadOnlyList<CompiledWorkflowNode> nodes, bool[] reachable)
    {
        // 0 = unvisited, 1 = on the current path, 2 = done.
        var state = new int[nodes.Count];
        var found = new List<int>();
        for (var root = 0; root < nodes.Count; root++)
        {
            if (!reachable[root] || state[root] != 0 || nodes[root].Descriptor.CanSuspend)
            {
                continue;
            }
            var path = new Stack<(int Node, IEnumerator<int> Next)>();
            state[root] = 1;
            path.Push((root, Targets(nodes[root], nodes.Count).GetEnumerator()));
            while (path.Count > 0)
            {
                var (current, next) = path.Peek();
                if (!next.MoveNext())
                {
                    state[current] = 2;
                    path.Pop();
                    continue;
                }
                var target = next.Current;
                if (nodes[target].Descriptor.CanSuspend)
                {
                    continue;
                }
                if (state[target] == 1)
                {
                    found.Add(target);
                }
                else if (state[target] == 0)
                {
                    state[target] = 1;
                    path.Push((target, Targets(nodes[target], nodes.Count).GetEnumerator()));
                }
            }
        }
        return [.. found.Distinct()];
    }
}
