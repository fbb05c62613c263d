/*
 * Collects the public file containers from every registered provider once, at construction, into a
 * frozen name-keyed map that serves lookups for the lifetime of the instance.
 */
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Storage;

namespace Zenvavel.Framework.Infrastructure.Storage;

internal sealed class PublicFileContainerRegistry : IPublicFileContainerRegistry
{
    private readonly FrozenDictionary<string, PublicFileContainer> _byName;

    public PublicFileContainerRegistry(IEnumerable<IPublicFileContainerProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        var set = new Dictionary<string, PublicFileContainer>(StringComparer.OrdinalIgnoreCase);
        // Blank names are dropped, names are trimmed and compared ignoring case, and when two
        // containers share a name the later one replaces the earlier.
        foreach (var container in providers.SelectMany(provider => provider.GetContainers()))
        {
            if (!string.IsNullOrWhiteSpace(container.Name))
                set[container.Name.Trim()] = container;
        }

        _byName = set.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        All = [.. _byName.Values];
    }

    public IReadOnlyCollection<PublicFileContainer> All { get; }

    /// <summary>
    /// Null or blank names return null; the name is trimmed to match the trimmed keys.
    /// </summary>
    public PublicFileContainer? Find(string? name)
        => string.IsNullOrWhiteSpace(name) ? null : _byName.GetValueOrDefault(name.Trim());
}
