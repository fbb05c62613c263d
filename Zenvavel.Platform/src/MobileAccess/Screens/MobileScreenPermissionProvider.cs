using Zenvavel.Framework.Core.Mobile;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.MobileAccess.Screens;

/// <summary>
/// Registers the permission each screen's read and write sides and actions need.
///
/// Names come from the screens themselves, categories from the screen's own area — so an
/// extension's screen lands in an extension's group on the role page without anybody adding
/// a table entry here.
/// </summary>
internal sealed class MobileScreenPermissionProvider(IMobileScreenRegistry registry) : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions()
    {
        // Screens may share a permission; the set keeps each name declared once, and
        // case-insensitively, so "Orders.Read" and "orders.read" are one entry.
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var descriptor in registry.All)
        {
            // The first screen to declare a permission supplies its title and category; later
            // duplicates are dropped silently.
            if (declared.Add(descriptor.ReadPermission))
            {
                yield return new PermissionDefinition(descriptor.ReadPermission, descriptor.ReadPermissionTitle, descriptor.PermissionCategory);
            }

            // A write permission without a title is not registered at all, though the menu still
            // offers an edit action for it.
            if (descriptor.WritePermission is { } write
                && descriptor.WritePermissionTitle is { } writeTitle
                && declared.Add(write))
            {
                yield return new PermissionDefinition(write, writeTitle, descriptor.PermissionCategory);
            }

            // A screen that declares no action of its own contributes nothing here.
            foreach (var action in registry.Find(descriptor.Key)?.Actions ?? [])
            {
                if (declared.Add(action.Permission))
                {
                    yield return new PermissionDefinition(action.Permission, action.PermissionTitle, descriptor.PermissionCategory);
                }
            }
        }
    }
}
