using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Admin;

namespace Zenvavel.Platform.Features.Admin.Components;

/// <summary>
/// Renders the admin navigation from <see cref="IAdminMenuRegistry"/>, ordered by each item's
/// order. A leaf is shown when its permission is granted; a parent is shown when its own
/// permission is granted or when any of its children is visible.
/// </summary>
public sealed class AdminMenuViewComponent : ViewComponent
{
    private readonly IAdminMenuRegistry _registry;
    private readonly IPermissionChecker _permissions;

    public AdminMenuViewComponent(IAdminMenuRegistry menuRegistry, IPermissionChecker permissionChecker)
    {
        _registry = menuRegistry;
        _permissions = permissionChecker;
    }

    /// <summary>Renders the (possibly empty) admin navigation.</summary>
    public async Task<IViewComponentResult> InvokeAsync()
    {
        var items = await FilterAsync(_registry.Items).ConfigureAwait(false);
        return View(items);
    }

    private async Task<IReadOnlyList<AdminMenuItem>> FilterAsync(IReadOnlyList<AdminMenuItem> items)
    {
        var result = new List<AdminMenuItem>(items.Count);
        // Sorting by Order happens at each level, so children are ordered within their parent
        // only.
        foreach (var item in items.OrderBy(item => item.Order))
        {
            // Children are filtered first so the parent can be judged on whether any child is
            // still visible.
            var children = item.Children.Count == 0
                ? []
                : await FilterAsync(item.Children).ConfigureAwait(false);

            var allowed = await IsAllowedAsync(item.RequiredPermission).ConfigureAwait(false);
            // A parent without permission is kept while it has a visible child, and a leaf without
            // permission is always dropped.
            if (item.Children.Count == 0 ? allowed : allowed || children.Count > 0)
            {
                // The item is copied with its filtered children, so the registry's own items are
                // never changed.
                result.Add(item with { Children = children });
            }
        }
        return result;
    }

    private async Task<bool> IsAllowedAsync(string? permission)
    {
        // A null or empty permission means the item is open to everyone.
        return string.IsNullOrEmpty(permission) ||
            await _permissions.IsGrantedAsync(permission).ConfigureAwait(false);
    }
}
