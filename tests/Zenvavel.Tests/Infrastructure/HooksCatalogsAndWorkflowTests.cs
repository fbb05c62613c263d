using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensibility;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Infrastructure.Extensibility;
using Zenvavel.Framework.Infrastructure.Sms;
using Zenvavel.Framework.Infrastructure.Workflows;

namespace Zenvavel.Tests.Infrastructure;

public class HooksCatalogsAndWorkflowTests
{
    [Fact]
    public async Task Filter_handlers_run_by_order_and_a_failure_stops_the_run_only_when_it_propagates()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // These are registered out of order. By Order they run a (10), the faulting handler (15),
        // b (20) and c (30). With LogAndContinue the fault is skipped and "abc" remains; with
        // Propagate it reaches the caller.
        services.AddScoped<IFilterHandler<TitleFilter>>(_ => new Append(20, "b"));
        services.AddScoped<IFilterHandler<TitleFilter>>(_ => new Append(10, "a"));
        services.AddScoped<IFilterHandler<TitleFilter>>(_ => new Append(15, null));
        services.AddScoped<IFilterHandler<TitleFilter>>(_ => new Append(30, "c"));
        await using var provider = services.BuildServiceProvider();
        var pipeline = new FilterPipeline(provider, NullLogger<FilterPipeline>.Instance);

        Assert.Equal("abc", (await pipeline.ApplyAsync(new TitleFilter(EventFailureMode.LogAndContinue))).Value);
        await Assert.ThrowsAsync<InvalidOperationException>(() => pipeline.ApplyAsync(new TitleFilter(EventFailureMode.Propagate)).AsTask());
    }

    [Fact]
    public void Slots_group_by_trimmed_name_ignoring_case_and_order_by_their_order()
    {
        // The blank name " " joins no slot and yields no contributors.
        var registry = new SlotRegistry([new Contributor(" Header ", 5), new Contributor("header", 1), new Contributor("footer", 0), new Contributor(" ", 0)]);

        // " Header " and "header" share one slot and come back sorted by Order.
        Assert.Equal([1, 5], registry.For("HEADER").Select(contributor => contributor.Order));
        // Lookups are trimmed too.
        Assert.True(registry.HasContributors("footer "));
        Assert.Empty(registry.For(" "));
    }

    [Fact]
    public void An_sms_catalog_plan_finds_the_recipient_and_the_template_values_and_refuses_ambiguity()
    {
        // The recipient is the mobile parameter at index 0. The cancellation token is not a
        // template value.
        var plan = SmsCatalogPlan.Build(typeof(IOrderTexts));
        var method = plan.Find(typeof(IOrderTexts).GetMethod(nameof(IOrderTexts.Shipped))!)!;
        Assert.Equal("order.shipped", method.TemplateCode);
        Assert.Equal(0, method.RecipientIndex);
        Assert.Equal(["code", "days"], method.Parameters.Select(parameter => parameter.Name));
        Assert.Equal("Shop", plan.Templates.Single().Source);

        // Two phone-like parameters without [SmsTo] are ambiguous, and a plain ValueTask return is
        // refused.
        Assert.Throws<InvalidOperationException>(() => SmsCatalogPlan.Build(typeof(ITwoPhones)));
        Assert.Throws<InvalidOperationException>(() => SmsCatalogPlan.Build(typeof(IBadReturn)));
    }

    [Fact]
    public void The_workflow_compiler_turns_graph_faults_into_diagnostics_and_keeps_unknown_activities_as_placeholders()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddZenvavelWorkflows();
        using var provider = services.BuildServiceProvider();
        var compiler = provider.GetRequiredService<IWorkflowCompiler>();

        // The duplicate id "a", the unknown activity and the edge from a missing node each become
        // a diagnostic rather than an exception.
        var compiled = compiler.Compile(new WorkflowGraph
        {
            Nodes = [new WorkflowNode { Id = "a", Activity = "no.such.activity" }, new WorkflowNode { Id = "a", Activity = "x" }],
            Edges = [new WorkflowEdge { From = "ghost", To = "a" }],
            StartNodeId = "a",
        }, Guid.NewGuid(), "test", 1);

        Assert.False(compiled.CanRun);
        Assert.Contains(compiled.Diagnostics, diagnostic => diagnostic.Code == "graph.duplicate_node_id");
        Assert.Contains(compiled.Diagnostics, diagnostic => diagnostic.Code == "node.activity_unknown");
        Assert.Contains(compiled.Diagnostics, diagnostic => diagnostic.Code == "edge.source_missing");
        // The unknown activity stays as a placeholder node under its own name.
        Assert.Equal("no.such.activity", compiled.Nodes[0].ActivityName);
    }

    public sealed class TitleFilter(EventFailureMode mode) : IFilter
    {
        public EventFailureMode FailureMode => mode;

        public string Value { get; set; } = string.Empty;
    }

    private sealed class Append(int order, string? text) : IFilterHandler<TitleFilter>
    {
        public int Order => order;

        /// <summary>
        /// Null leaves the filter's own FailureMode in force.
        /// </summary>
        public EventFailureMode? FailureMode => null;

        public ValueTask HandleAsync(TitleFilter filter, CancellationToken cancellationToken = default)
        {
            // A null text makes this handler throw.
            filter.Value += text ?? throw new InvalidOperationException("handler fault");
            return ValueTask.CompletedTask;
        }
    }

    private sealed class Contributor(string slot, int order) : ISlotContributor
    {
        public string Slot { get; } = slot;

        public int Order { get; } = order;

        public string? RequiredPermission => null;

        public ValueTask<SlotContribution> GetAsync(SlotRenderContext context, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    [SmsCatalog(Source = "Shop")]
    public interface IOrderTexts
    {
        [SmsTemplate("order.shipped")]
        Task<Result> Shipped(string mobile, string code, int days, CancellationToken cancellationToken);
    }

    [SmsCatalog]
    public interface ITwoPhones
    {
        [SmsTemplate("two")]
        Task Send(string phone, string mobile);
    }

    [SmsCatalog]
    public interface IBadReturn
    {
        [SmsTemplate("bad")]
        ValueTask Send([SmsTo] string target);
    }
}
