using System.Collections.Frozen;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Framework.Infrastructure.Security;

/// <summary>
/// The process-wide index of every registered <see cref="PermissionDefinition"/>, built once by enumerating the
/// <see cref="IPermissionProvider"/> registrations.
/// </summary>
/// <remarks>
/// <para>Discovering definitions through an enumerable needs no registration in this type, which is what lets a
/// host feature publish its own without this type — or anything else in the framework — naming it. The index is
/// built eagerly in the constructor because provider registrations are fixed for the lifetime of the
/// application, so it is built once rather than per request.</para>
/// </remarks>
internal sealed class PermissionCatalog : IPermissionCatalog
{
    private readonly FrozenDictionary<string, PermissionDefinition> _byName;
    private readonly IReadOnlyList<IGrouping<string, PermissionDefinition>> _byCategory;

    public PermissionCatalog(IEnumerable<IPermissionProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        // Names compare ignoring case, so "Pages.Edit" and "pages.edit" are one permission, and
        // the later declaration replaces the earlier.
        var byName = new Dictionary<string, PermissionDefinition>(StringComparer.OrdinalIgnoreCase);

        foreach (var definition in providers.SelectMany(provider => provider.GetPermissions()))
        {
            // Last registration for a name wins, matching ordinary service registration overriding.
            byName[definition.Name] = definition;
        }

        // Find uses this same comparer, so a lookup matches whatever casing was declared.
        _byName = byName.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

        // Materialise the definitions once, so the grouping below enumerates a plain array.
        All = _byName.Values.AsSpan().ToArray();

        // Categories group ignoring case, and each group's key is the spelling met first. Within a
        // group, definitions follow the dictionary's enumeration order, not a sort.
        _byCategory = All
            .GroupBy(definition => definition.Category, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <inheritdoc />
    public IReadOnlyCollection<PermissionDefinition> All { get; }

    /// <inheritdoc />
    public PermissionDefinition? Find(string name)
    {
        // Unlike the other catalogues' Find, which return null for empty input, a null or empty
        // name throws here.
        ArgumentException.ThrowIfNullOrEmpty(name);

        return _byName.GetValueOrDefault(name);
    }

    /// <inheritdoc />
    public IReadOnlyList<IGrouping<string, PermissionDefinition>> ByCategory() => _byCategory;
}
