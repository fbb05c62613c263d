/*
 * Lets a plugin hand over the layout places it offers menus for.
 */
namespace Zenvavel.Framework.Core.Navigation;

public interface INavMenuLocationProvider
{
    IEnumerable<NavMenuLocation> GetLocations();
}
