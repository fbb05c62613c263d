/*
 * Contributes panel descriptors; registered as singletons through AddPanelProvider.
 */
namespace Zenvavel.Framework.Core.Panels;

public interface IPanelProvider
{
    IEnumerable<PanelDescriptor> GetPanels();
}
