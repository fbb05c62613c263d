using System.Collections.Frozen;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Infrastructure.Workflows;

/// <summary>
/// The catalogue of named, enumerable data sources, built once from whatever
/// <see cref="IWorkflowDataSource"/> instances the container holds and immutable
/// from then on — the same frozen-snapshot discipline used for activities and kinds.
/// </summary>
internal sealed class WorkflowDataSourceRegistry : IWorkflowDataSourceRegistry
{
    // Scoped sources are resolved in a short-lived scope so the catalogue can be
    // captured as plain types and keys — never as instances a scope still owns.
    private readonly Lazy<Snapshot> _snapshot;

    public WorkflowDataSourceRegistry(IServiceScopeFactory scopeFactory)
    {
        // Lazy defers the scan to first use, and ExecutionAndPublication runs it once even when
        // several threads ask first.
        _snapshot = new Lazy<Snapshot>(() =>
        {
            using var scope = scopeFactory.CreateScope();
            var types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            var info = new List<WorkflowDataSourceInfo>();
            foreach (var source in scope.ServiceProvider.GetServices<IWorkflowDataSource>())
            {
                // Keys match case-insensitively, and a repeated key resolves to the last source
                // scanned; its info entry is still added.
                types[source.Key] = source.GetType();
                info.Add(new WorkflowDataSourceInfo(source.Key, source.DisplayName, source.Description, source.IsHierarchical));
            }

            return new Snapshot(types.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase), info);
        }, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Reading any member triggers the scan, which resolves every registered source once in a
    /// throwaway scope.
    /// </summary>
    public IReadOnlyCollection<string> Keys => _snapshot.Value.Types.Keys;

    public IReadOnlyCollection<WorkflowDataSourceInfo> All => _snapshot.Value.Info;

    public IWorkflowDataSource? Resolve(IServiceProvider services, string key)
    {
        ArgumentNullException.ThrowIfNull(services);
        // A null, empty or unknown key yields null rather than throwing, so callers must check the
        // result.
        if (string.IsNullOrEmpty(key) || !_snapshot.Value.Types.TryGetValue(key, out var type))
        {
            return null;
        }

        // The run's own lifetime scope: scoped sources get the current
        // REQUEST / HANGFIRE JOB / HANDLER scope, singletons the root — the same
        // instances everything else would get, nothing opened per resolution.
        return services.GetServices<IWorkflowDataSource>().FirstOrDefault(source =>
            source.GetType() == type && string.Equals(source.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <param name="Types">Key to the source implementation — the resolution index.</param>
    /// <param name="Info">The browsing metadata, in scan order.</param>
    private sealed record Snapshot(FrozenDictionary<string, Type> Types, IReadOnlyCollection<WorkflowDataSourceInfo> Info);
}
