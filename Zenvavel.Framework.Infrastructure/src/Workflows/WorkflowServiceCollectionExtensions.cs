using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Infrastructure.Workflows;

public static class WorkflowServiceCollectionExtensions
{
    /// <summary>
    /// Registers the workflow engine: the activity, kind and data-source registries, the graph
    /// validator and the compiler, with the read-only stores and the pass-through state protector
    /// as fallbacks a database-backed host replaces. Options bind from <c>Zenvavel:Workflows</c>
    /// when configuration is given. Every registration is a TryAdd.
    /// </summary>
    public static IServiceCollection AddZenvavelWorkflows(this IServiceCollection services, IConfiguration? configuration = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        if (configuration is not null)
        {
            services.Configure<WorkflowOptions>(configuration.GetSection("Zenvavel:Workflows"));
        }

        services.AddOptions<WorkflowOptions>();
        services.TryAddSingleton<IWorkflowActivityRegistry, WorkflowActivityRegistry>();
        services.TryAddSingleton<IWorkflowKindRegistry, WorkflowKindRegistry>();
        services.TryAddSingleton<IWorkflowDataSourceRegistry, WorkflowDataSourceRegistry>();
        services.TryAddSingleton<WorkflowValidator>();
        services.TryAddSingleton<IWorkflowCompiler, WorkflowCompiler>();
        services.TryAddScoped<IWorkflowDefinitionStore, NullWorkflowDefinitionStore>();
        services.TryAddScoped<IWorkflowInstanceStore, NullWorkflowInstanceStore>();
        services.TryAddSingleton<IWorkflowStateProtector, PassthroughWorkflowStateProtector>();
        services.TryAddScoped<IWorkflowRuntime, WorkflowRuntime>();
        return services;
    }
}
