/*
 * Indexes builder surface providers by their descriptor's surface id and precomputes a sorted,
 * read-only list of the descriptors that remain; All exposes that list, and Find looks up one
 * provider by id.
 */
using System.Collections.Generic;
using Zenvavel.Framework.Core.Builder;

namespace Zenvavel.Framework.Infrastructure.Builder;

/// <summary>
/// Singleton directory of the registered <see cref="IBuilderSurfaceProvider"/>s,
/// answering by surface id.
/// </summary>
internal sealed class BuilderSurfaceRegistry : IBuilderSurfaceRegistry
{
    private readonly Dictionary<string, IBuilderSurfaceProvider> _bySurfaceId;

    public BuilderSurfaceRegistry(IEnumerable<IBuilderSurfaceProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        // Surface ids match case-insensitively; a later provider with the same id wins.
        _bySurfaceId = new Dictionary<string, IBuilderSurfaceProvider>(StringComparer.OrdinalIgnoreCase);
        foreach (var provider in providers)
        {
            _bySurfaceId[provider.Descriptor.SurfaceId] = provider;
        }

        var descriptors = new List<BuilderSurfaceDescriptor>();
        // Reads from the dictionary, so a provider replaced by a later duplicate id is left out.
        // Example: (Order 1, "Pages"), (Order 1, "Forms") and (Order 0, "Menu") sort as Menu,
        // Forms, Pages.
        descriptors.AddRange(_bySurfaceId.Values.Select(static provider => provider.Descriptor)
                                         .OrderBy(static descriptor => descriptor.Order)
                                         .ThenBy(static descriptor => descriptor.DisplayName, StringComparer.Ordinal));
        All = descriptors.AsReadOnly();
    }

    public IReadOnlyList<BuilderSurfaceDescriptor> All { get; }

    /// <summary>
    /// A null or empty id returns null before reaching the dictionary, which would reject a null
    /// key.
    /// </summary>
    public IBuilderSurfaceProvider? Find(string? surfaceId) =>
        string.IsNullOrEmpty(surfaceId) ? null : _bySurfaceId.GetValueOrDefault(surfaceId);
}
