using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Infrastructure.Workflows;

namespace Zenvavel.Tests.Platform;

public sealed class WorkflowRuntimeTests
{
    private static readonly Guid DefinitionId = Guid.NewGuid();

    private static IWorkflowRuntime Runtime(WorkflowGraph graph, MemoryRuns runs)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IClock>(new SystemClock());
        services.AddSingleton<IWorkflowActivityProvider, TestActivities>();
        services.AddSingleton<IWorkflowDefinitionStore>(new OneDefinition(WorkflowGraphJson.Serialize(graph)));
        services.AddSingleton<IWorkflowInstanceStore>(runs);
        services.AddZenvavelWorkflows();
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IWorkflowRuntime>();
    }

    private static WorkflowGraph Graph(params (string Id, string Activity)[] nodes) => new()
    {
        StartNodeId = nodes[0].Id,
        Nodes = [.. nodes.Select(node => new WorkflowNode { Id = node.Id, Activity = node.Activity })],
        Edges = [.. nodes.Zip(nodes.Skip(1), (from, to) => new WorkflowEdge { From = from.Id, To = to.Id })],
    };

    [Fact]
    public async Task A_suspended_run_resumes_at_its_node_only_with_the_input_it_waits_for()
    {
        var runs = new MemoryRuns();
        var runtime = Runtime(Graph(("s", "t.pass"), ("ask", "t.ask")), runs);

        var started = await runtime.StartAsync(new WorkflowStartRequest { Kind = "k" });
        Assert.Equal(WorkflowInstanceStatus.Suspended, started.Value.Status);
        Assert.Equal("answer", started.Value.WaitingFor);
        Assert.Equal("ask", (await runtime.GetCurrentAsync(started.Value.InstanceId)).Value.View!["title"]!.GetValue<string>());

        Assert.True((await runtime.ResumeAsync(started.Value.InstanceId, "other", new JsonObject(), null)).IsFailure);
        var resumed = await runtime.ResumeAsync(started.Value.InstanceId, "answer", new JsonObject { ["v"] = "yes" }, null);
        Assert.Equal(WorkflowInstanceStatus.Finished, resumed.Value.Status);
        Assert.Equal("yes", resumed.Value.Variables!.GetString("reply.v"));
        Assert.True((await runtime.ResumeAsync(started.Value.InstanceId, "answer", new JsonObject(), null)).IsFailure);
    }

    [Fact]
    public async Task An_endless_jump_faults_at_the_step_cap_and_a_test_run_stores_nothing()
    {
        var runs = new MemoryRuns();
        var runtime = Runtime(Graph(("loop", "t.loop")), runs);

        var test = await runtime.StartAsync(new WorkflowStartRequest { Kind = "k", IsTestRun = true });
        Assert.Equal(WorkflowInstanceStatus.Faulted, test.Value.Status);
        Assert.Equal("workflow.too_many_steps", test.Value.Error.Code);
        Assert.Empty(runs.Runs);
    }

    private sealed class PassActivity : IWorkflowActivity
    {
        public ValueTask<WorkflowStepResult> ExecuteAsync(WorkflowActivityContext context, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(WorkflowStepResult.Continue());
    }

    private sealed class AskActivity : IWorkflowActivity
    {
        public ValueTask<WorkflowStepResult> ExecuteAsync(WorkflowActivityContext context, CancellationToken cancellationToken = default)
        {
            if (context.Input is null)
            {
                return ValueTask.FromResult(context.SuspendWith("answer", new JsonObject { ["title"] = "ask" }));
            }

            context.Variables.Set("reply", context.Input.DeepClone());
            return ValueTask.FromResult(WorkflowStepResult.Complete("done"));
        }
    }

    private sealed class LoopActivity : IWorkflowActivity
    {
        public ValueTask<WorkflowStepResult> ExecuteAsync(WorkflowActivityContext context, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(WorkflowStepResult.Jump(context.Node.Id));
    }

    private sealed class TestActivities : IWorkflowActivityProvider
    {
        public IEnumerable<WorkflowActivityDescriptor> GetActivities() =>
        [
            new WorkflowActivityDescriptor { Name = "t.pass", DisplayName = "pass", ActivityType = typeof(PassActivity), IsTrigger = true },
            new WorkflowActivityDescriptor { Name = "t.ask", DisplayName = "ask", ActivityType = typeof(AskActivity), CanSuspend = true },
            new WorkflowActivityDescriptor { Name = "t.loop", DisplayName = "loop", ActivityType = typeof(LoopActivity), IsTrigger = true },
        ];
    }

    private sealed class SystemClock : IClock
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }

    private sealed class OneDefinition(string graphJson) : IWorkflowDefinitionStore
    {
        private readonly WorkflowDefinitionRecord _record = new()
        {
            Id = DefinitionId, Kind = "k", Name = "k", Version = 1, Status = WorkflowDefinitionStatus.Active, IsActive = true, GraphJson = graphJson,
        };

        public Task<WorkflowDefinitionRecord?> FindAsync(Guid id, CancellationToken cancellationToken = default) => Task.FromResult<WorkflowDefinitionRecord?>(_record);

        public Task<WorkflowDefinitionRecord?> FindActiveAsync(string kind, CancellationToken cancellationToken = default) => Task.FromResult<WorkflowDefinitionRecord?>(_record);

        public Task<WorkflowDefinitionRecord?> FindVersionAsync(Guid definitionId, int version, CancellationToken cancellationToken = default) =>
            Task.FromResult<WorkflowDefinitionRecord?>(_record);
    }

    private sealed class MemoryRuns : IWorkflowInstanceStore
    {
        public Dictionary<Guid, WorkflowInstanceState> Runs { get; } = [];

        public Task<WorkflowInstanceState?> FindAsync(Guid instanceId, CancellationToken cancellationToken = default) =>
            Task.FromResult(Runs.TryGetValue(instanceId, out var run) ? run with { } : null);

        public Task<WorkflowInstanceState?> FindActiveByCorrelationAsync(string definitionKey, string correlationKey, CancellationToken cancellationToken = default) =>
            Task.FromResult<WorkflowInstanceState?>(null);

        public Task<WorkflowInstanceState> CreateAsync(WorkflowInstanceState instance, CancellationToken cancellationToken = default)
        {
            Runs[instance.Id] = instance with { };
            return Task.FromResult(instance);
        }

        public Task<WorkflowInstanceState?> UpdateAsync(WorkflowInstanceState instance, CancellationToken cancellationToken = default)
        {
            Runs[instance.Id] = instance with { };
            return Task.FromResult<WorkflowInstanceState?>(instance);
        }

        public Task AppendJournalAsync(Guid instanceId, IReadOnlyList<WorkflowJournalEntry> entries, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task<int> PurgeAsync(DateTimeOffset completedBefore, DateTimeOffset expiredBefore, int batchSize, CancellationToken cancellationToken = default) =>
            Task.FromResult(0);
    }
}
