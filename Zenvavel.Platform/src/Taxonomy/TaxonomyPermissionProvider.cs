/*
 * Declares two taxonomy permissions under the Content group. The view right is the one the
 * taxonomy admin menu items require, and the manage right covers creating, editing and deleting
 * terms.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Taxonomy;

internal sealed class TaxonomyPermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new PermissionDefinition("content.taxonomy.view", "View categories and tags", "Content"),
        new PermissionDefinition("content.taxonomy.manage", "Create, edit, and delete categories and tags", "Content")
    ];
}
