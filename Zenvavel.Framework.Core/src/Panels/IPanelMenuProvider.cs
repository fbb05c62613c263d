/*
 * Contributes the items shown in panel menus; registered through AddPanelMenu.
 */
namespace Zenvavel.Framework.Core.Panels;

public interface IPanelMenuProvider
{
    IEnumerable<PanelMenuItem> GetMenuItems();
}
