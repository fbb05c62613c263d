using System.Collections.Frozen;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Infrastructure.Workflows;

/// <summary>
/// The frozen catalogue of workflow kinds: built once from whatever providers the
/// container holds, looked up by key first and by slug second.
/// </summary>
internal sealed class WorkflowKindRegistry : IWorkflowKindRegistry
{
    private readonly FrozenDictionary<string, WorkflowKindDescriptor> _byKey;
    private readonly FrozenDictionary<string, WorkflowKindDescriptor> _bySlug;

    public WorkflowKindRegistry(IEnumerable<IWorkflowKindProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        var byKey = new Dictionary<string, WorkflowKindDescriptor>(StringComparer.OrdinalIgnoreCase);
        var bySlug = new Dictionary<string, WorkflowKindDescriptor>(StringComparer.OrdinalIgnoreCase);
        foreach (var descriptor in providers.SelectMany(provider => provider.GetKinds()))
        {
            // A repeated key, in any casing, keeps the last descriptor provided.
            byKey[descriptor.Key] = descriptor;
            if (!string.IsNullOrWhiteSpace(descriptor.Slug))
            {
                // A blank slug is never indexed, and a repeated slug keeps the last descriptor.
                bySlug[descriptor.Slug] = descriptor;
            }
        }

        // The slug filter tests every kind's key, not just its own. If kind A has slug "b" and a
        // kind keyed "B" exists, Find("b") returns kind B.
        _byKey = byKey.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        // A slug duplicating a kind's key is dropped, so the key stays match-able.
        _bySlug = bySlug.Where(pair => !byKey.ContainsKey(pair.Key)).ToFrozenDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        All = [.. _byKey.Values.AsSpan()];
    }

    /// <inheritdoc />
    public IReadOnlyCollection<WorkflowKindDescriptor> All { get; }

    /// <inheritdoc />
    public WorkflowKindDescriptor? Find(string key) =>
        string.IsNullOrEmpty(key) ? null : _byKey.GetValueOrDefault(key) ?? _bySlug.GetValueOrDefault(key);
}
