/*
 * Gathers navigation menu locations from every provider into a case-insensitive id lookup and an
 * ordered list. It then filters them per service provider by whether each declaring plugin is
 * enabled there. For a repeated id the last declaration wins, both in the full set and among the
 * enabled ones.
 */
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Web.Plugins;

namespace Zenvavel.Framework.Web.Navigation;

internal sealed class NavMenuLocationRegistry : INavMenuLocationRegistry
{
    private readonly FrozenDictionary<string, NavMenuLocation> _byId;
    /// <summary>
    /// Every declaration, duplicates included, is paired with its provider type so AvailableIn can
    /// re-check plugin enablement.
    /// </summary>
    private readonly IReadOnlyList<(NavMenuLocation Location, Type ProviderType)> _declarations;

    public NavMenuLocationRegistry(IEnumerable<INavMenuLocationProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        var declarations = new List<(NavMenuLocation Location, Type ProviderType)>();
        var byId = new Dictionary<string, NavMenuLocation>(StringComparer.OrdinalIgnoreCase);

        foreach (var provider in providers)
        {
            foreach (var location in provider.GetLocations())
            {
                declarations.Add((location, provider.GetType()));
                // A later id that differs only in case replaces the earlier one: "main" followed
                // by "Main" keeps the second.
                byId[location.Id] = location;
            }
        }

        _declarations = declarations;
        _byId = byId.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        All = Ordered(_byId.Values);
    }

    public IReadOnlyList<NavMenuLocation> All { get; }

    public NavMenuLocation? Find(string? id) =>
        string.IsNullOrEmpty(id) ? null : _byId.GetValueOrDefault(id);

    public IReadOnlyList<NavMenuLocation> AvailableIn(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        var enabledById = new Dictionary<string, NavMenuLocation>(StringComparer.OrdinalIgnoreCase);

        foreach (var (location, providerType) in _declarations)
        {
            if (PluginOwnership.IsEnabledHere(providerType, services))
            {
                // The last enabled declaration wins, so gating off a later provider lets an
                // earlier location with the same id through.
                enabledById[location.Id] = location;
            }
        }

        // The common case (no plugin gated off) - hand back the frozen whole set.
        if (enabledById.Count == _byId.Count &&
            enabledById.All(pair => ReferenceEquals(pair.Value, _byId[pair.Key])))
        {
            // Returned only when the enabled entries are the very instances in the full set and
            // not earlier declarations standing in for them.
            return All;
        }

        return Ordered(enabledById.Values);
    }

    /// <summary>
    /// Sorted by Order, with ties broken by ordinal DisplayName.
    /// </summary>
    private static IReadOnlyList<NavMenuLocation> Ordered(IEnumerable<NavMenuLocation> locations) =>
        [.. locations.OrderBy(location => location.Order)
            .ThenBy(location => location.DisplayName, StringComparer.Ordinal)];
}
