/*
 * Builds a frozen, case-insensitive catalogue of workflow activity descriptors from every
 * registered provider and checks each descriptor as it is read. The constructor merges descriptors
 * by name, freezes that map, and then derives both All and the per-category index from the same
 * merged set. As a result, neither view keeps a descriptor that a later one replaced. A single
 * invalid descriptor throws and stops construction.
 */
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Infrastructure.Workflows;

/// <summary>
/// The frozen catalogue of activities: built once from whatever providers the container
/// holds; a later activity with the same name replaces an earlier one.
/// </summary>
internal sealed class WorkflowActivityRegistry : IWorkflowActivityRegistry
{
    private readonly FrozenDictionary<string, WorkflowActivityDescriptor> _byName;
    /// <summary>
    /// Each array is grouped from All, so a category holds only the surviving descriptor for each
    /// name, and categories that differ only in case fall into one entry.
    /// </summary>
    private readonly FrozenDictionary<string, WorkflowActivityDescriptor[]> _byCategory;

    public WorkflowActivityRegistry(IEnumerable<IWorkflowActivityProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        var all = new Dictionary<string, WorkflowActivityDescriptor>(StringComparer.OrdinalIgnoreCase);
        // Providers are enumerated once here, and their order decides which duplicate name wins.
        foreach (var descriptor in providers.SelectMany(provider => provider.GetActivities()))
        {
            Validate(descriptor);
            // Indexer assignment replaces rather than throws, so a descriptor named "Send"
            // followed by one named "send" leaves only the second.
            all[descriptor.Name] = descriptor;
        }

        _byName = all.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        // The values are copied from the frozen dictionary, so All makes no promise of provider
        // order.
        All = [.. _byName.Values.AsSpan()];
        _byCategory = All.GroupBy(descriptor => descriptor.Category, StringComparer.OrdinalIgnoreCase)
            .ToFrozenDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public IReadOnlyCollection<WorkflowActivityDescriptor> All { get; }

    /// <inheritdoc />
    public WorkflowActivityDescriptor? Find(string name) =>
        string.IsNullOrEmpty(name) ? null : _byName.GetValueOrDefault(name);

    /// <inheritdoc />
    public IReadOnlyList<WorkflowActivityDescriptor> InCategory(string category) =>
        string.IsNullOrEmpty(category) ? [] : _byCategory.GetValueOrDefault(category) ?? [];

    private static void Validate(WorkflowActivityDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (!typeof(IWorkflowActivity).IsAssignableFrom(descriptor.ActivityType))
        {
            throw new InvalidOperationException(
                $"Workflow activity '{descriptor.Name}' names type '{descriptor.ActivityType.FullName}', " +
                $"which does not implement {nameof(IWorkflowActivity)}.");
        }

        // Port names compare case-insensitively, so "In" and "in" count as a duplicate, and only
        // the first repeated name is reported.
        var duplicated = descriptor.Ports.GroupBy(port => port.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1);
        if (duplicated is not null)
        {
            throw new InvalidOperationException($"Workflow activity '{descriptor.Name}' declares port '{duplicated.Key}' more than once.");
        }

        // A settings type dies at start-up rather than on the first run that compiles
        // through it: the compiler binds settings by constructing one.
        var settingsType = descriptor.SettingsType;
        if (settingsType is not null && settingsType.GetConstructor(Type.EmptyTypes) is null)
        {
            throw new InvalidOperationException(
                $"Workflow activity '{descriptor.Name}' has settings type '{settingsType.FullName}', " +
                $"which needs a public parameterless constructor so the compiler can bind it.");
        }
    }
}
