/*
 * Builds the data for a screen that sets one role's permissions on one panel. BuildAsync settles
 * on a role and a panel from optional inputs, reads the role's granted permission names, and walks
 * the panel's menu tree so each item and action carries its permission and whether the role holds
 * it. ScopeFor walks the same tree to gather the permission names that panel can grant. Both walks
 * drop any name the catalog cannot find, so the screen and the scope agree on which names count.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Panels;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Models;

namespace Zenvavel.Platform.Features.Identity.Services;

public sealed class RolePanelAccessService(
    IPanelMenuRegistry menus,
    IPanelRegistry panels,
    IPermissionCatalog catalog,
    RoleManager<AppRole> roleManager,
    PlatformDbContext dbContext)
{
    public async Task<RolePanelAccessModel?> BuildAsync(Guid? roleId, string? panelId, CancellationToken cancellationToken = default)
    {
        // Roles come back sorted by name, and a role is flagged super-admin only when its name is
        // exactly "SuperAdmin".
        var roles = await roleManager.Roles.AsNoTracking().OrderBy(role => role.Name)
            .Select(role => new PanelAccessRoleOption(role.Id, role.Name!, role.Name == "SuperAdmin"))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (roles.Count == 0)
        {
            return null;
        }

        // A requested id wins when it exists; otherwise the first non-super-admin by name is used,
        // else the first role. For example, no id with roles Editor and SuperAdmin picks Editor,
        // while a lone SuperAdmin role picks SuperAdmin.
        var role = (roleId is { } id ? roles.FirstOrDefault(candidate => candidate.Id == id) : null)
            ?? roles.FirstOrDefault(candidate => !candidate.IsSuperAdmin)
            ?? roles[0];
        // A null or unknown panel id falls back to "admin", and null is returned when that panel
        // is missing too.
        var panel = panels.Find(panelId ?? "admin") ?? panels.Find("admin");
        if (panel is null)
        {
            return null;
        }

        var granted = await GrantedNamesAsync(role.Id, cancellationToken).ConfigureAwait(false);
        var model = new RolePanelAccessModel
        {
            RoleId = role.Id,
            RoleName = role.Name,
            RoleIsSuperAdmin = role.IsSuperAdmin,
            PanelId = panel.Id,
            PanelDisplayName = panel.DisplayName,
            Roles = roles,
            Panels = [.. panels.All.Select(item => new PanelAccessPanelOption(item.Id, item.DisplayName))],
            Items = Project(menus.GetItems(panel.Id), granted, 0)
        };
        return model;
    }

    /// <summary>
    /// The set ignores case, so names differing only in case collapse to one entry; an empty array
    /// comes back when neither the requested panel nor the admin panel exists.
    /// </summary>
    public IReadOnlyCollection<string> ScopeFor(string? panelId)
    {
        var panel = panels.Find(panelId ?? "admin") ?? panels.Find("admin");
        if (panel is null)
        {
            return Array.Empty<string>();
        }

        var scope = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Collect(menus.GetItems(panel.Id), scope);
        return scope;
    }

    private void Collect(IReadOnlyList<Framework.Core.Panels.PanelMenuItem> items, HashSet<string> scope)
    {
        foreach (var item in items)
        {
            var permission = item.RequiredPermission;
            if (!string.IsNullOrEmpty(permission) && catalog.Find(permission) is not null)
            {
                scope.Add(permission);
            }

            foreach (var action in item.Actions.Where(action => catalog.Find(action.RequiredPermission) is not null))
            {
                scope.Add(action.RequiredPermission);
            }

            Collect(item.Children, scope);
        }
    }

    /// <summary>
    /// Depth is 0 for top-level items and rises by one per nesting level as children are projected
    /// recursively.
    /// </summary>
    private IReadOnlyList<PanelAccessNode> Project(
        IReadOnlyList<Framework.Core.Panels.PanelMenuItem> items,
        IReadOnlySet<string> granted,
        int depth)
    {
        var result = new List<PanelAccessNode>(items.Count);
        foreach (var item in items)
        {
            // A permission the catalog does not know is shown as none, so such an item is never
            // marked granted.
            var permission = string.IsNullOrEmpty(item.RequiredPermission) || catalog.Find(item.RequiredPermission!) is null
                ? null
                : item.RequiredPermission;
            var actions = item.Actions.Where(action => catalog.Find(action.RequiredPermission) is not null).Select(action => new PanelAccessAction(
                    action.Id,
                    action.DisplayName,
                    action.RequiredPermission,
                    granted.Contains(action.RequiredPermission)))
                .ToList();
            result.Add(new PanelAccessNode(
                item.Id,
                item.DisplayName,
                item.Icon,
                item.Url,
                permission,
                permission is not null && granted.Contains(permission),
                actions,
                Project(item.Children, granted, depth + 1),
                depth));
        }

        return result;
    }

    /// <summary>
    /// The set ignores case, like the scope set, so a stored name differing only in case still
    /// counts as granted.
    /// </summary>
    private async Task<IReadOnlySet<string>> GrantedNamesAsync(Guid roleId, CancellationToken cancellationToken) =>
        (await dbContext.RolePermissions.AsNoTracking()
            .Where(grant => grant.RoleId == roleId)
            .Select(grant => grant.Permission.SystemName)
            .ToListAsync(cancellationToken).ConfigureAwait(false)).ToHashSet(StringComparer.OrdinalIgnoreCase);
}
