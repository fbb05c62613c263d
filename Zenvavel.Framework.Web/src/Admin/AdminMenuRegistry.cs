/*
 * Builds the admin menu from the panel menu registry's "admin" menu. The first read of Items
 * converts every entry, children included, into admin menu items. Later reads reuse that read-only
 * list.
 */
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Web.Panels;

namespace Zenvavel.Framework.Web.Admin;

internal sealed class AdminMenuRegistry : IAdminMenuRegistry
{
    private readonly Lazy<IReadOnlyList<AdminMenuItem>> _items;

    public AdminMenuRegistry(IPanelMenuRegistry panelMenus)
    {
        ArgumentNullException.ThrowIfNull(panelMenus);
        // The default Lazy mode runs this factory once, even when Items is first read from several
        // threads at the same time.
        _items = new Lazy<IReadOnlyList<AdminMenuItem>>(
            () => panelMenus.GetItems("admin", null).Select(ToAdminItem).ToList().AsReadOnly());
    }

    public IReadOnlyList<AdminMenuItem> Items => _items.Value;

    private static AdminMenuItem ToAdminItem(PanelMenuItem item) => new()
    {
        Id = item.Id,
        DisplayName = item.DisplayName,
        PanelId = item.PanelId,
        Url = item.Url,
        Icon = item.Icon,
        Order = item.Order,
        RequiredPermission = item.RequiredPermission,
        Children = item.Children.Select(ToAdminItem).ToList().AsReadOnly()
    };
}
