/*
 * Holds the discovered theme descriptors in a frozen map keyed by id, ignoring case, and turns the
 * active chain's ids into descriptors once, at construction. Find returns null for a null, empty
 * or unknown id.
 */
using System.Collections.Frozen;

using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// Immutable <see cref="IThemeRegistry"/> implementation.
/// </summary>
internal sealed class ThemeRegistry : IThemeRegistry
{
    private readonly FrozenDictionary<string, ThemeDescriptor> _byId;

    public ThemeRegistry(IReadOnlyList<ThemeDescriptor> themes, IReadOnlyList<string> activeChain)
    {
        ArgumentNullException.ThrowIfNull(themes);
        ArgumentNullException.ThrowIfNull(activeChain);

        // Id keys ignore case, so two themes whose ids differ only in case make ToFrozenDictionary
        // throw.
        _byId = themes.ToFrozenDictionary(theme => theme.Id, StringComparer.OrdinalIgnoreCase);
        All = themes.ToArray();
        List<ThemeDescriptor> chain = new();
        // Each active chain id must name a theme in themes, or the indexer throws
        // KeyNotFoundException.
        chain.AddRange(activeChain.Select(id => _byId[id]));
        ActiveChain = chain;
    }

    public IReadOnlyCollection<ThemeDescriptor> All { get; }

    public IReadOnlyList<ThemeDescriptor> ActiveChain { get; }

    public ThemeDescriptor? Find(string id) =>
        string.IsNullOrEmpty(id) ? null : _byId.GetValueOrDefault(id);

    /// <summary>The registry holding no theme.</summary>
    public static readonly ThemeRegistry Empty = new(Array.Empty<ThemeDescriptor>(), Array.Empty<string>());
}
