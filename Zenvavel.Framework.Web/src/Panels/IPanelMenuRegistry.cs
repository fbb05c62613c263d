/*
 * Contract that lists a panel's menu items, optionally given theme names.
 */
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Framework.Web.Panels;

public interface IPanelMenuRegistry
{
    IReadOnlyList<PanelMenuItem> GetItems(
        string panelId,
        IReadOnlyList<string>? themeNames = null);
}
