/*
 * Builds a case-insensitive lookup of menu item source providers keyed by source type, plus a list
 * of them ordered by Order and then DisplayName; Find resolves a type through that lookup.
 */
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Navigation;

namespace Zenvavel.Framework.Web.Navigation;

internal sealed class MenuItemSourceRegistry : IMenuItemSourceRegistry
{
    private readonly FrozenDictionary<string, IMenuItemSourceProvider> _byType;

    public MenuItemSourceRegistry(IEnumerable<IMenuItemSourceProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        var dict = new Dictionary<string, IMenuItemSourceProvider>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in providers)
        {
            // Indexer assignment means a later provider replaces an earlier one whose source type
            // matches ignoring case, e.g. "Page" then "page" keeps the second.
            dict[p.SourceType] = p;
        }

        _byType = dict.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

        var sorted = new List<IMenuItemSourceProvider>();
        sorted.AddRange(_byType.Values.OrderBy(provider => provider.Order).ThenBy(provider => provider.DisplayName, StringComparer.Ordinal));
        All = sorted.AsReadOnly();
    }

    public IReadOnlyList<IMenuItemSourceProvider> All { get; }

    public IMenuItemSourceProvider? Find(string? sourceType)
    {
        // Null or empty input returns null without a lookup.
        if (string.IsNullOrEmpty(sourceType))
        {
            return null;
        }

        return _byType.GetValueOrDefault(sourceType);
    }
}
