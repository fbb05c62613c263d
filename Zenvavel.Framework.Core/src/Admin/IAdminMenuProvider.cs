/*
 * Supplies admin menu entries, each of which may carry nested children.
 */
namespace Zenvavel.Framework.Core.Admin;

public interface IAdminMenuProvider
{
    IEnumerable<AdminMenuItem> GetMenuItems();
}
