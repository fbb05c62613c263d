/*
 * Contract for reading the admin menu as a read-only item list.
 */
using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Framework.Web.Admin;

public interface IAdminMenuRegistry
{
    IReadOnlyList<AdminMenuItem> Items { get; }
}
