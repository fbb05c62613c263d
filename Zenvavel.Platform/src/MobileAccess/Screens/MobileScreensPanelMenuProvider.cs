using Zenvavel.Framework.Core.Mobile;
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Platform.Features.MobileAccess.Screens;

/// <summary>
/// Puts every registered mobile screen onto the admin menu, grouped by the area it belongs
/// to, so the read and write permission for each surface can be granted to a role from the
/// same page as everything else.
///
/// An extension's screen reaches this menu the moment its package is installed. Nothing here
/// names a package, a table or a trade.
/// </summary>
internal sealed class MobileScreensPanelMenuProvider(IMobileScreenRegistry registry) : IPanelMenuProvider
{
    /// <summary>
    /// Namespace of the per-screen action ids, so a command the device receives can be told
    /// apart from a key the binder collects.
    /// </summary>
    private const string ActionIdPrefix = "do.";

    /// <summary>Where a screen's own editor lives.</summary>
    internal const string UrlPrefix = "/mobile/x/";

    public IEnumerable<PanelMenuItem> GetMenuItems()
    {
        // Section order comes from the registry; a screen whose section is not in Sections never
        // appears on the menu.
        foreach (var section in registry.Sections)
        {
            // Section ids match case-insensitively, so "Sales" and "sales" land in the same group.
            var rows = registry.All
                .Where(descriptor => string.Equals(descriptor.Section.Id, section.Id, StringComparison.OrdinalIgnoreCase))
                .Select(descriptor => ToRow(descriptor, registry.Find(descriptor.Key)))
                .ToArray();

            if (rows.Length == 0)
            {
                // A section with nothing in it would be a heading over nothing.
                continue;
            }

            // The group id is "mobile.x." plus the section id and a row id is "mobile.x." plus the
            // screen key, so a section id equal to a screen key would give two items the same id.
            yield return new PanelMenuItem
            {
                Id = "mobile.x." + section.Id,
                PanelId = "mobile",
                DisplayName = section.Title,
                Icon = section.Icon ?? "ri-apps-2-line",
                Order = section.Order,
                Children = rows,
            };
        }
    }

    /// <summary>
    /// A screen's row: its read permission, an edit action when it declares a write
    /// permission, and one action per screen action in their declared order.
    /// </summary>
    private static PanelMenuItem ToRow(MobileScreenDescriptor descriptor, IMobileScreen? screen)
    {
        var actions = new List<PanelMenuAction>();

        if (descriptor.WritePermission is { } write)
        {
            actions.Add(new PanelMenuAction("edit", "تغییر «" + descriptor.Title + "»", write));
        }

        // Actions are sorted by their declared Order; ties keep registry order because OrderBy is
        // stable.
        foreach (var action in (screen?.Actions ?? []).OrderBy(action => action.Order))
        {
            // With the prefix an action "approve" becomes "do.approve", which cannot collide with
            // the "edit" id above.
            actions.Add(new PanelMenuAction(ActionIdPrefix + action.Id, action.Title, action.Permission));
        }

        return new PanelMenuItem
        {
            Id = "mobile.x." + descriptor.Key,
            DisplayName = descriptor.Title,
            Icon = descriptor.Icon ?? "ri-list-check-2",
            Url = UrlPrefix + descriptor.Key,
            Order = descriptor.MenuOrder,
            RequiredPermission = descriptor.ReadPermission,
            Actions = actions,
        };
    }
}
