using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Platform.Features.Panels.Components;

/// <summary>
/// Identifies the menu path that contains the request (spec.md §8.1) — this is why it belongs to
/// the UI: active state is a rendering concern, the domain model carries no notion of "current".
/// The chain with the most specific URL match wins, ties go to the earlier position.
/// </summary>
public sealed class PanelMenuTrail
{
    /// <summary>
    /// Shared instance for every request with no match; the set stays empty because nothing outside
    /// this class can add to it.
    /// </summary>
    private static readonly PanelMenuTrail EmptyTrail = new(null, new HashSet<string>(StringComparer.Ordinal));

    private readonly HashSet<string> _ancestors;

    private PanelMenuTrail(string? activeId, HashSet<string> ancestors)
    {
        ActiveId = activeId;
        _ancestors = ancestors;
    }

    /// <summary>The item whose Url is the longest match for the request path, or null outside every item.</summary>
    public string? ActiveId { get; }

    /// <summary>No request context: nothing is active, nothing is open.</summary>
    public static PanelMenuTrail Empty => EmptyTrail;

    /// <summary>True for exactly the one item on the best match — its `Url` is the longest prefix of the request path.</summary>
    public bool IsActive(PanelMenuItem item)
        => ActiveId is not null && string.Equals(ActiveId, item.Id, StringComparison.Ordinal);

    /// <summary>True for every proper ancestor of the matched item; containers only (spec.md §8.1).</summary>
    public bool IsOpen(PanelMenuItem item) => _ancestors.Contains(item.Id);

    public static PanelMenuTrail Resolve(IReadOnlyList<PanelMenuItem> items, string? requestPath)
    {
        if (string.IsNullOrEmpty(requestPath)) return Empty;

        // Trailing slashes are dropped so "/admin/pages/" and "/admin/pages" match the same item;
        // a path of only slashes becomes "/".
        var path = requestPath.TrimEnd('/');
        if (path.Length == 0) path = "/";

        var chain = new List<PanelMenuItem>();
        var best = new List<PanelMenuItem>();
        var bestLength = -1;
        // Depth-first walk in menu order; only a strictly longer match replaces the best chain, so
        // on a tie the earlier item keeps it.
        Walk(items, chain, path, best, ref bestLength);

        if (best.Count == 0) return Empty;

        var ancestors = new HashSet<string>(StringComparer.Ordinal);
        // Every entry but the last is an ancestor; the last is the active item itself, so it is
        // never also marked open.
        for (var index = 0; index < best.Count - 1; index++)
        {
            ancestors.Add(best[index].Id);
        }
        return new PanelMenuTrail(best[^1].Id, ancestors);
    }

    private static void Walk(
        IReadOnlyList<PanelMenuItem> items,
        List<PanelMenuItem> chain,
        string path,
        List<PanelMenuItem> best,
        ref int bestLength)
    {
        foreach (var item in items)
        {
            chain.Add(item);

            var match = MatchLength(item.Url, path);
            if (match > bestLength)
            {
                bestLength = match;
                best.Clear();
                // The chain is copied, not kept, because the walk keeps mutating it after this
                // point.
                best.AddRange(chain);
            }

            if (item.Children.Count > 0) Walk(item.Children, chain, path, best, ref bestLength);

            // Pops this item so its siblings start from the same parent chain.
            chain.RemoveAt(chain.Count - 1);
        }
    }

    private static int MatchLength(string? url, string path)
    {
        // Items without a URL or with a non-rooted URL (such as "#" or an absolute link) never
        // match, so containers without a link can only be open.
        if (string.IsNullOrEmpty(url) || url[0] != '/') return -1;

        var prefix = url.TrimEnd('/');
        // A root URL "/" scores 0 and matches only the root path, so any deeper item with a real
        // prefix outranks it.
        if (prefix.Length == 0) return path == "/" ? 0 : -1;

        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return -1;

        // Matches only on a segment boundary: "/admin/pages" matches "/admin/pages/create" but not
        // "/admin/pagesx". Query strings in the URL stop any match unless the path also holds
        // them.
        return path.Length == prefix.Length || path[prefix.Length] == '/' ? prefix.Length : -1;
    }
}
