using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Framework.Web.Panels;

/// <summary>
/// Resolves the owning panel and evaluates entry access. Built once with panels ordered
/// longest-path-first, so the deepest owner wins — a panel nested under another's root is
/// not shadowed.
/// </summary>
internal sealed class PanelAccessResolver : IPanelAccessResolver
{
    private IPanelRegistry _panels;
    private readonly IReadOnlyList<PanelDescriptor> _byPathDepth;

    /// <summary>
    /// Sorts once by HomeUrl length, so "/admin" (6 characters) is tried before "/my" (3). Panels
    /// registered later are not seen.
    /// </summary>
    public PanelAccessResolver(IPanelRegistry panels)
    {
        _panels = panels;

        var ordered = new List<PanelDescriptor>();
        ordered.AddRange(_panels.All.OrderByDescending(panel => panel.HomeUrl.Length));
        _byPathDepth = ordered;
    }

    public PanelDescriptor? FindOwningPanel(string applicationPath)
    {
        // Only rooted paths can match, so null, empty and relative input own no panel.
        if (string.IsNullOrEmpty(applicationPath) || applicationPath[0] != '/')
        {
            return null;
        }

        // Ownership is path identity, so the query string and fragment never take part in the
        // match. Comparing the full path would let a boundary-only probe (`/are/panel?x=/`) be
        // accepted as owned despite its path truly belonging to no panel.
        var span = applicationPath.AsSpan();
        var boundary = span.IndexOfAny('?', '#');
        if (boundary >= 0)
        {
            span = span[..boundary];
        }

        // The first match wins, so the longer HomeUrl is always checked first.
        foreach (var panel in _byPathDepth)
        {
            var homeUrl = panel.HomeUrl.AsSpan();
            if (!span.StartsWith(homeUrl, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The prefix must fall on a path boundary, so `/admin` never owns `/adminsecret`.
            if (span.Length == homeUrl.Length
                || homeUrl[^1] == '/' || span[homeUrl.Length] == '/')
            {
                return panel;
            }
        }

        return null;
    }

    public bool CanEnter(PanelDescriptor panel, IReadOnlySet<string> permissions, bool bypassesPermissions)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(permissions);
        // A panel without an AccessPermission is open to everyone; bypass skips the permission
        // check.
        return bypassesPermissions
            || panel.AccessPermission is null
            || permissions.Contains(panel.AccessPermission);
    }

    /// <summary>
    /// Uses registry order, not path depth, so the first enterable panel by that order is returned,
    /// or null.
    /// </summary>
    public PanelDescriptor? FindReachablePanel(IReadOnlySet<string> permissions, bool bypassesPermissions) =>
        _panels.All.FirstOrDefault(panel => CanEnter(panel, permissions, bypassesPermissions));
}
