/*
 * Collects the menu item sources and looks one up by its stored source type.
 */
namespace Zenvavel.Framework.Core.Navigation;

public interface IMenuItemSourceRegistry
{
    IReadOnlyList<IMenuItemSourceProvider> All { get; }

    IMenuItemSourceProvider? Find(string? sourceType);
}
