using System.Text.Json.Nodes;
using Zenvavel.Framework.Core.Guides;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Tests.Core;

public sealed class WorkflowGraphRulesTests
{
    private sealed class Noop : IWorkflowActivity
    {
        public ValueTask<WorkflowStepResult> ExecuteAsync(WorkflowActivityContext context, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(WorkflowStepResult.Continue());
    }

    /// <summary>
    /// Builds a node with one port per target. Targets are indices into the node list, and -1 gives
    /// a port that leads nowhere.
    /// </summary>
    private static CompiledWorkflowNode Node(string id, bool canSuspend = false, params int[] targets)
    {
        var descriptor = new WorkflowActivityDescriptor
        {
            Name = "test." + id,
            DisplayName = id,
            ActivityType = typeof(Noop),
            CanSuspend = canSuspend,
            Ports = [.. targets.Select((_, index) => new WorkflowPort("p" + index, "p" + index))],
        };
        return new CompiledWorkflowNode(id, id, descriptor, null, descriptor.Ports, [.. targets], true);
    }

    private static List<WorkflowDiagnostic> Inspect(params CompiledWorkflowNode[] nodes)
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        // Index 0 is the start node, so reachability is counted from the first node passed.
        new WorkflowValidator().Inspect(nodes, 0, diagnostics);
        return diagnostics;
    }

    [Fact]
    public void Unreachable_nodes_and_dead_ends_warn()
    {
        var diagnostics = Inspect(Node("start", false, 1), Node("middle", false, -1), Node("orphan", false));

        Assert.Contains(diagnostics, d => d is { Code: "node.unreachable", NodeId: "orphan", Severity: WorkflowDiagnosticSeverity.Warning });
        Assert.Contains(diagnostics, d => d is { Code: "node.dead_end", NodeId: "middle", Severity: WorkflowDiagnosticSeverity.Warning });
        Assert.DoesNotContain(diagnostics, d => d.Severity == WorkflowDiagnosticSeverity.Error);
    }

    [Fact]
    public void A_loop_is_an_error_unless_one_of_its_steps_can_suspend()
    {
        // The loop a → b → a is an error even though b can also leave for end. An exit alone does
        // not excuse a loop.
        var endless = Inspect(Node("start", false, 1), Node("a", false, 2), Node("b", false, 1, 3), Node("end", false));
        var error = Assert.Single(endless, d => d.Severity == WorkflowDiagnosticSeverity.Error);
        Assert.Equal("graph.endless_loop", error.Code);

        // The same shape passes once a step inside the loop can suspend.
        var waiting = Inspect(Node("start", false, 1), Node("a", false, 2), Node("wait", true, 1, 3), Node("end", false));
        Assert.DoesNotContain(waiting, d => d.Severity == WorkflowDiagnosticSeverity.Error);

        // CanRun follows the diagnostics handed in, so the endless-loop error passed here blocks
        // the run.
        var compiled = new CompiledWorkflow(Guid.NewGuid(), "k", 1, [Node("start", false, 1), Node("a", false, 1)], 0, [], endless);
        Assert.False(compiled.CanRun);
    }

    [Fact]
    public void Graph_json_reads_nulls_as_absent_and_refuses_unreadable_text()
    {
        // Null entries in the node array are skipped, and a null edge list reads as empty.
        Assert.True(WorkflowGraphJson.TryDeserialize("""{"nodes":[null,{"id":"s","activity":"core.start"}],"edges":null}""", out var graph));
        Assert.Equal("s", Assert.Single(graph.Nodes).Id);
        Assert.Empty(graph.Edges);

        // On failure the out graph is still an empty graph rather than null.
        Assert.False(WorkflowGraphJson.TryDeserialize("{not json", out var broken));
        Assert.Empty(broken.Nodes);
        Assert.Equal("s", WorkflowGraphJson.Deserialize(WorkflowGraphJson.Serialize(graph)).Nodes[0].Id);
    }

    [Fact]
    public void Variables_follow_dotted_paths_and_sensitive_marks_are_one_way()
    {
        var variables = new WorkflowVariables();
        variables.Set("form.mobile", "0912");
        variables.Set("form.count", 3);
        variables.SetSensitive("form.password", "secret");

        Assert.Equal("0912", variables.GetString("form.mobile"));
        // A number comes back as its text.
        Assert.Equal("3", variables.GetString("form.count"));
        // A path through a missing segment yields null rather than throwing.
        Assert.Null(variables.GetString("form.missing.deeper"));
        Assert.Equal(WorkflowVariables.RedactedValue, variables.ToRedactedJson()["form"]!["password"]!.GetValue<string>());
        Assert.Equal("secret", variables.GetString("form.password"));

        // Removing a value does not clear its sensitive mark, so setting it again stays redacted.
        variables.Remove("form.password");
        variables.Set("form.password", "again");
        Assert.Contains("form.password", variables.SensitiveNames);
        Assert.Equal(WorkflowVariables.RedactedValue, variables.ToRedactedJson()["form"]!["password"]!.GetValue<string>());
        // An empty segment between dots is refused.
        Assert.Throws<ArgumentException>(() => variables.Set("form..x", JsonValue.Create(1)));
    }

    [Theory]
    [InlineData(" Admin.Posts.Edit ", "admin.posts.edit")]
    [InlineData("my_profile-2", "my_profile-2")]
    [InlineData("admin..posts", null)]
    [InlineData("admin/posts", null)]
    [InlineData("", null)]
    public void Guide_keys_canonicalize_or_are_refused(string key, string? expected)
    {
        Assert.Equal(expected, GuideTopicKey.Canonicalize(key));
    }
}
