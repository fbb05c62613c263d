/*
 * Builds a case-insensitive lookup of portable resource descriptors once, from every provider. It
 * also keeps a sorted list of them.
 */
using Zenvavel.Framework.Core.Portability;

namespace Zenvavel.Framework.Infrastructure.Portability;

/// <summary>Every portable resource kind the registered providers declare, by kind (case-insensitive; a later declaration replaces an earlier one).</summary>
public sealed class PortableResourceRegistry : IPortableResourceRegistry
{
    private readonly Dictionary<string, PortableResourceDescriptor> _byKind = new(StringComparer.OrdinalIgnoreCase);

    public PortableResourceRegistry(IEnumerable<IPortableResourceProvider> providers)
    {
        foreach (var resource in providers.SelectMany(provider => provider.GetResources()))
        {
            // Assigning by index lets a later provider's descriptor of the same kind overwrite an
            // earlier one without throwing.
            _byKind[resource.Kind] = resource;
        }

        // The list is a snapshot sorted by kind, so its order does not depend on provider order.
        All = _byKind.Values.OrderBy(resource => resource.Kind, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public IReadOnlyList<PortableResourceDescriptor> All { get; }

    /// <summary>
    /// The kind is trimmed before lookup, and a blank kind finds nothing.
    /// </summary>
    public PortableResourceDescriptor? Find(string kind)
        => string.IsNullOrWhiteSpace(kind) ? null : _byKind.GetValueOrDefault(kind.Trim());
}
