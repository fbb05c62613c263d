namespace Zenvavel.Platform.Features.Panels.Components;

/// <summary>
/// The single definition of the DOM id of a sidebar node (spec.md §8.3): the Razor markup and
/// the refresh binding (<c>[data-panel-node]</c>) both derive it from here, so the two can
/// never silently diverge.
/// </summary>
public static class PanelMenuDomId
{
    /// <summary>
    /// Every character other than an ASCII letter or digit becomes '-', and letters are
    /// lower-cased. So "admin" and "pages.all" give "sidebar-admin-pages-all". Different ids can
    /// collide, as "a.b" and "a-b" do.
    /// </summary>
    public static string Create(string panelId, string itemId)
        => new(("sidebar-" + panelId + "-" + itemId)
            .Select(character => char.IsAsciiLetterOrDigit(character)
                ? char.ToLowerInvariant(character)
                : '-')
            .ToArray());
}
