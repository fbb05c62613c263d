/*
 * Contract that finds the panel owning an application path, checks entry against permissions or a
 * bypass flag, and finds a reachable panel.
 */
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Framework.Web.Panels;

public interface IPanelAccessResolver
{
    PanelDescriptor? FindOwningPanel(string applicationPath);

    bool CanEnter(
        PanelDescriptor panel,
        IReadOnlySet<string> permissions,
        bool bypassesPermissions);

    PanelDescriptor? FindReachablePanel(
        IReadOnlySet<string> permissions,
        bool bypassesPermissions);
}
