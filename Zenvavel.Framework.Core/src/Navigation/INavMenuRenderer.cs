/*
 * Builds a public menu as a tree of nodes, finding the menu in one of three ways: by its id, by
 * its system name, or by the layout location it is assigned to.
 */
namespace Zenvavel.Framework.Core.Navigation;

/// <summary>Builds the menu trees the public site renders.</summary>
public interface INavMenuRenderer
{
    Task<IReadOnlyList<NavMenuNode>> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<NavMenuNode>> GetBySystemNameAsync(string systemName, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<NavMenuNode>> GetByLocationAsync(string locationId, CancellationToken cancellationToken = default);
}
