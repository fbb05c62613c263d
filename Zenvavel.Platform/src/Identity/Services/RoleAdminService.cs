/*
 * Manages roles and their permission grants for an administration surface: it lists roles with
 * grant counts, builds edit models from the permission catalog, and creates, updates, scope-grants
 * and deletes roles. Role rows go through the Identity role manager, while grant rows are read and
 * written directly on the database context. Each path that writes grants goes through
 * ReplaceRolePermissionsAsync, which compares the wanted set with the stored rows, saves, and then
 * clears the permission checker's cache; a successful delete clears the cache too. Permission
 * names are compared case-insensitively, and names the catalog does not know are dropped before
 * any write.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Models;

namespace Zenvavel.Platform.Features.Identity.Services;

public sealed class RoleAdminService {
    private readonly RoleManager<AppRole> roleManager;
    private readonly PlatformDbContext dbContext;
    private readonly IPermissionCatalog catalog;
    private readonly IPermissionChecker permissionChecker;

    public RoleAdminService(
        RoleManager<AppRole> roleManager,
        PlatformDbContext dbContext,
        IPermissionCatalog catalog,
        IPermissionChecker permissionChecker) {
        this.roleManager = roleManager;
        this.dbContext = dbContext;
        this.catalog = catalog;
        this.permissionChecker = permissionChecker;
    }

    public async Task<IReadOnlyList<RoleListItem>> GetRolesAsync(CancellationToken cancellationToken = default) {
        // System roles sort first, then the rest by name. The grant count is a correlated subquery
        // inside the projection, so it is computed in the same database query instead of by
        // loading grant rows.
        var roles = await roleManager.Roles.AsNoTracking()
                                     .OrderByDescending(role => role.IsSystemRole)
                                     .ThenBy(role => role.Name)
                                     .Select(role => new {
                                             role.Id,
                                             role.Name,
                                             role.Description,
                                             role.IsSystemRole,
                                             PermissionCount = dbContext.RolePermissions.Count(grant => grant.RoleId == role.Id)
                                     })
                                     .ToListAsync(cancellationToken)
                                     .ConfigureAwait(false);

        return [.. roles.Select(role => new RoleListItem(
                                    role.Id,
                                    role.Name!,
                                    role.Description,
                                    role.IsSystemRole,
                                    role.PermissionCount))];
    }

    /// <summary>
    /// A new role starts with nothing granted, so an empty case-insensitive set is passed and no
    /// catalog permission is marked as granted.
    /// </summary>
    public RoleEditModel BuildCreateModel() {
        return new RoleEditModel {
                Permissions = PermissionGroupBuilder.Build(catalog, new HashSet<string>(StringComparer.OrdinalIgnoreCase))
        };
    }

    public async Task<RoleEditModel?> GetForEditAsync(Guid id, CancellationToken cancellationToken = default) {
        AppRole? role = await roleManager.Roles.AsNoTracking()
                                         .FirstOrDefaultAsync(r => r.Id == id, cancellationToken).ConfigureAwait(false);
        // An unknown id yields null rather than a failed Result, so callers must treat null as not
        // found.
        if (role is null) {
            return null;
        }

        // The set uses a case-insensitive comparer, so membership checks against catalog names
        // ignore casing.
        HashSet<string> granted = await GetGrantedPermissionNamesAsync(id, cancellationToken).ConfigureAwait(false);

        return new RoleEditModel {
                Id = role.Id,
                Name = role.Name!,
                Description = role.Description,
                IsSystemRole = role.IsSystemRole,
                Permissions = PermissionGroupBuilder.Build(catalog, granted)
        };
    }

    public async Task<Result> CreateAsync(RoleEditModel input, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(input);

        // Only the name is trimmed before the role manager validates it; the description is stored
        // as given.
        var role = new AppRole(input.Name.Trim()) {
                Description = input.Description
        };

        IdentityResult identityResult = await roleManager.CreateAsync(role).ConfigureAwait(false);
        // On a rejected create the method returns before touching grants, so no grant rows are
        // written for a role that does not exist.
        if (!identityResult.Succeeded) {
            return Result.Failure(ToError(identityResult));
        }

        // Grants are written only after the role row has been created and has its id. Role
        // creation and grant changes are saved as two separate writes.
        await ReplaceRolePermissionsAsync(role.Id, input.SelectedPermissionNames, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> UpdateAsync(RoleEditModel input, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(input);

        AppRole? role = await roleManager.FindByIdAsync(input.Id.ToString()).ConfigureAwait(false);
        if (role is null) {
            return Result.Failure(new Error("role.not_found", "Role not found."));
        }

        // A system role keeps its stored name even when the input carries another one, but its
        // description and grants are still updated.
        if (!role.IsSystemRole) {
            role.Name = input.Name.Trim();
        }

        role.Description = input.Description;

        IdentityResult identityResult = await roleManager.UpdateAsync(role).ConfigureAwait(false);
        if (!identityResult.Succeeded) {
            return Result.Failure(ToError(identityResult));
        }

        // The whole grant set is replaced by the input's selection, so any permission left out of
        // SelectedPermissionNames is revoked.
        await ReplaceRolePermissionsAsync(role.Id, input.SelectedPermissionNames, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Replaces the role's grants within the given scope only. Grants outside the scope are kept
    /// as they are, and granted names outside the scope are ignored.
    /// </summary>
    public async Task<Result> ApplyScopedGrantsAsync(
        Guid roleId,
        IReadOnlyCollection<string> scope,
        IReadOnlyCollection<string> granted,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(granted);

        AppRole? role = await roleManager.FindByIdAsync(roleId.ToString()).ConfigureAwait(false);
        if (role is null) {
            return Result.Failure(new Error("role.not_found", "Role not found."));
        }

        // Example: current {A, B, C}, scope {B, C, D}, granted {C, D, E}. Grants kept from outside
        // the scope are {A}, granted names inside the scope are {C, D}, and the merged result is
        // {A, C, D}. B is revoked and E is ignored.
        var bounded = scope.ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> current = await GetGrantedPermissionNamesAsync(roleId, cancellationToken).ConfigureAwait(false);
        var merged = current.Where(name => !bounded.Contains(name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // bounded uses the case-insensitive comparer, so a granted name still matches the scope
        // when only its casing differs.
        merged.UnionWith(granted.Where(bounded.Contains));

        await ReplaceRolePermissionsAsync(roleId, merged, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken = default) {
        AppRole? role = await roleManager.FindByIdAsync(id.ToString()).ConfigureAwait(false);
        if (role is null) {
            return Result.Failure(new Error("role.not_found", "Role not found."));
        }

        // System roles are refused before the role manager is called, so they are never deleted
        // here.
        if (role.IsSystemRole) {
            return Result.Failure(new Error("role.system_protected", "System roles cannot be deleted."));
        }

        IdentityResult identityResult = await roleManager.DeleteAsync(role).ConfigureAwait(false);
        if (!identityResult.Succeeded) {
            return Result.Failure(ToError(identityResult));
        }

        // The cache is cleared only after a successful delete, so cached permission data is
        // rebuilt without the removed role.
        permissionChecker.InvalidateCache();
        return Result.Success();
    }

    private async Task<HashSet<string>> GetGrantedPermissionNamesAsync(Guid roleId, CancellationToken cancellationToken) {
        // The Permission navigation makes this query join grants to permissions, so it returns
        // system names rather than ids.
        List<string> names = await dbContext.RolePermissions.Where(grant => grant.RoleId == roleId)
                                            .Select(grant => grant.Permission.SystemName)
                                            .ToListAsync(cancellationToken).ConfigureAwait(false);

        return names.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private async Task ReplaceRolePermissionsAsync(
        Guid roleId,
        IEnumerable<string> selectedNames,
        CancellationToken cancellationToken) {
        // Names that are unknown to the catalog or missing from the Permissions table never become
        // ids, so they are dropped without an error.
        HashSet<Guid> desiredIds = await ResolvePermissionIdsAsync(selectedNames, cancellationToken).ConfigureAwait(false);

        List<RolePermission> current = await dbContext.RolePermissions.Where(grant => grant.RoleId == roleId)
                                                      .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Example: stored {1, 2}, desired {2, 3}. Grant 1 is removed, grant 3 is added, and grant
        // 2 is left alone, so unchanged rows are not deleted and recreated.
        HashSet<Guid> currentIds = current.Select(grant => grant.PermissionId).ToHashSet();

        dbContext.RolePermissions.RemoveRange(current.Where(grant => !desiredIds.Contains(grant.PermissionId)));

        foreach (var permissionId in desiredIds.Where(id => !currentIds.Contains(id))) {
            dbContext.RolePermissions.Add(new RolePermission {
                    RoleId = roleId,
                    PermissionId = permissionId
            });
        }

        // A single save commits the removals and additions together. The cache is cleared only
        // after that save returns.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        permissionChecker.InvalidateCache();
    }

    private async Task<HashSet<Guid>> ResolvePermissionIdsAsync(
        IEnumerable<string> names,
        CancellationToken cancellationToken) {
        // Only names the catalog knows reach the database query, and names that differ only by
        // case collapse into one entry here.
        var valid = names.Where(name => catalog.Find(name) is not null)
                         .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Empty input skips the query. The empty result then makes the caller remove every grant
        // the role has.
        if (valid.Count == 0) {
            return [];
        }

        // valid.Contains is translated into a database filter, so case sensitivity here follows
        // the database's comparison rules, not the set's comparer.
        List<Guid> ids = await dbContext.Permissions.Where(permission => valid.Contains(permission.SystemName))
                                        .Select(permission => permission.Id).ToListAsync(cancellationToken)
                                        .ConfigureAwait(false);

        var result = new HashSet<Guid>();

        foreach (Guid id in ids) {
            result.Add(id);
        }

        return result;
    }

    /// <summary>
    /// All Identity error descriptions are joined with "; " under one code, so callers get a single
    /// message however many failures occurred.
    /// </summary>
    private static Error ToError(IdentityResult result) {
        return new Error(
                "identity.role_error",
                string.Join("; ", result.Errors.Select(error => error.Description)));
    }
}
