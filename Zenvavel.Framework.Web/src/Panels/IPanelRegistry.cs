/*
 * Contract that exposes all panel descriptors and looks one up by panel id or by area.
 */
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Framework.Web.Panels;

public interface IPanelRegistry
{
    IReadOnlyList<PanelDescriptor> All { get; }

    PanelDescriptor? Find(string panelId);

    PanelDescriptor? FindByArea(string area);
}
