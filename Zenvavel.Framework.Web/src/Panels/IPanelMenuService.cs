/*
 * Contract that asynchronously returns the menu items visible for a panel id.
 */
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Framework.Web.Panels;

public interface IPanelMenuService
{
    Task<IReadOnlyList<PanelMenuItem>> GetVisibleItemsAsync(
        string panelId,
        CancellationToken cancellationToken = default);
}
