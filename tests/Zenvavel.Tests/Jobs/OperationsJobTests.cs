using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Workflows.Domain;
using Zenvavel.Platform.Features.Workflows.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class OperationsJobTests
{
    [Fact]
    public async Task A_workflow_draft_saves_with_its_row_version_and_once_published_is_the_active_definition_of_its_kind()
    {
        await using var platform = new PlatformServices(settings: new() { ["Zenvavel:Workflows:Enabled"] = "true" });
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        static WorkflowNode Node(string id, string activity, string? settings = null) =>
            new() { Id = id, Activity = activity, Settings = settings is null ? null : JsonDocument.Parse(settings).RootElement };
        // Each step is its own request, as in the editor.
        async Task<T> Request<T>(Func<IServiceProvider, Task<T>> step)
        {
            await using var scope = platform.Scope(admin);
            return await step(scope.ServiceProvider);
        }

        var id = await Request(async services => (await services.GetRequiredService<WorkflowAdminService>().CreateAsync("identity.registration", "Approval", null)).Value);
        var rowVersion = await Request(async services => Convert.ToBase64String((await services.GetRequiredService<PlatformDbContext>().Set<WorkflowDefinition>().SingleAsync(definition => definition.Id == id)).RowVersion));
        var saved = await Request(services => services.GetRequiredService<WorkflowAdminService>().SaveDraftAsync(id, new WorkflowGraph
        {
            StartNodeId = "start",
            Nodes = [Node("start", "core.start"), Node("ask", "core.wait", """{"reason":"approval","resultVariable":"reply"}"""), Node("end", "core.end", """{"outcome":"registered"}""")],
            Edges = [new WorkflowEdge { From = "start", To = "ask" }, new WorkflowEdge { From = "ask", To = "end" }],
        }, rowVersion));
        Assert.True((await Request(services => services.GetRequiredService<WorkflowAdminService>().PublishAsync(id, saved.Value.RowVersion))).IsSuccess);

        // The runtime reads the published version through the program's own definition store.
        await using var scope = platform.Scope(admin);
        var active = await scope.ServiceProvider.GetRequiredService<IWorkflowDefinitionStore>().FindActiveAsync("identity.registration");
        Assert.Equal(id, active!.Id);
        Assert.Contains("core.wait", active.GraphJson);
    }
}
