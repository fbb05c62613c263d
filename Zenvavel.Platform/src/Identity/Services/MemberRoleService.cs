using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Seeds the default roles described by catalogued permissions and places
/// self-registered members into their default role.
/// </summary>
/// <remarks>
/// <para>
/// Permissions declare their default roles with
/// <see cref="PermissionDefinition.DefaultRoles"/>; the catalog stays
/// data-only and this service is the single place that turns those
/// declarations into seeded tables.
/// </para>
/// <para>
/// The seeding is incremental rather than install-once: it runs on every
/// start but only ever <em>adds</em> — it creates missing roles and grants
/// grants missing from the table. A role that already exists keeps its
/// membership and its grants, because an existing grant is how a
/// super-admin's later changes (removing a permission from Members) are
/// represented, and overwriting it at every start would silently undo
/// them. A new default grant reaches an existing role when its permission
/// first enters the catalog — recognised through
/// <c>newlyCataloguedPermissions</c>, the permissions that did not exist
/// before this start's sync — so a deployment that upgrades gains the new
/// grant without re-creating the role, while a permission the operator
/// removed from the role stays removed.
/// </para>
/// <para>
/// Defaults touch non-superuser roles only: declared defaults for
/// <c>SuperAdmin</c> are skipped.
/// </para>
/// </remarks>
public sealed class MemberRoleService
{
    private readonly RoleManager<AppRole> _roleManager;
    private readonly UserManager<AppUser> _userManager;
    private readonly PlatformDbContext _dbContext;
    private readonly IPermissionCatalog _catalog;
    private readonly IPermissionChecker _permissionChecker;
    private readonly ILogger<MemberRoleService> _logger;

    public MemberRoleService(
        RoleManager<AppRole> roleManager,
        UserManager<AppUser> userManager,
        PlatformDbContext dbContext,
        IPermissionCatalog catalog,
        IPermissionChecker permissionChecker,
        ILogger<MemberRoleService> logger)
    {
        _roleManager = roleManager;
        _userManager = userManager;
        _dbContext = dbContext;
        _catalog = catalog;
        _permissionChecker = permissionChecker;
        _logger = logger;
    }

    /// <summary>
    /// Creates the roles described by catalogued permissions'
    /// <see cref="PermissionDefinition.DefaultRoles"/> and grants grants
    /// missing from the table, by the incremental rule in the class
    /// documentation.
    /// </summary>
    /// <param name="newlyCataloguedPermissions">
    /// The system names of the permissions that did not exist before this
    /// start's sync. New default grants are added to existing roles for
    /// these names only — it is how a deployment that upgrades reaches a
    /// role that already exists; a permission already in the table, and so
    /// removable by hand, is left untouched.
    /// </param>
    /// <param name="cancellationToken">The token to observe while saving.</param>
    public async Task SeedDefaultRolesAsync(IReadOnlySet<string> newlyCataloguedPermissions, CancellationToken cancellationToken = default)
    {
        // An empty set is valid and means no existing role gains anything; only missing roles are
        // created and fully seeded.
        ArgumentNullException.ThrowIfNull(newlyCataloguedPermissions);

        // Group the catalogued defaults by role, keeping the declared
        // casing.
        var defaultsByRole = _catalog.All
            .Where(definition => definition.DefaultRoles is { Count: > 0 })
            .SelectMany(definition => definition.DefaultRoles!.Select(role => (Role: role, Permission: definition.Name)))
            // SuperAdmin never takes permissions from here.
            .Where(pair => !string.Equals(pair.Role, "SuperAdmin", StringComparison.Ordinal))
            .GroupBy(pair => pair.Role, StringComparer.Ordinal);

        // Role names in the groups are compared ordinally, so "Member" and "member" declared on
        // two permissions form two groups; the lookup below decides whether they map to the same
        // stored role.
        foreach (var group in defaultsByRole)
        {
            // Find first — the seeding must never create a role with a
            // different casing alongside the operator's own.
            AppRole? role = await _roleManager.FindByNameAsync(group.Key).ConfigureAwait(false);

            // The distinct permissions this role defaults to.
            var declared = group.Select(pair => pair.Permission).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Assigned on both branches before use; a new role takes every declared permission, an
            // existing one only the newly catalogued ones.
            HashSet<string> wanted;
            if (role is null)
            {
                // Description is set only when the role is first created; an existing role keeps
                // whatever description the operator gave it.
                role = new AppRole(group.Key)
                {
                    Description = string.Equals(group.Key, "Member", StringComparison.Ordinal)
                        ? "Default role for self-registered members. Grants access to the My panel."
                        : $"Seeded role for the {group.Key} default permission set.",
                };
                IdentityResult created = await _roleManager.CreateAsync(role).ConfigureAwait(false);
                if (!created.Succeeded)
                {
                    _logger.LogWarning("Could not create the default role {Role}: {Errors}", group.Key, string.Join("; ", created.Errors.Select(error => error.Description)));
                    // A role that cannot be created gets no grants, and the loop goes on with the
                    // next role, so one bad role name does not stop the rest.
                    continue;
                }

                // A new role takes its whole default set.
                wanted = declared;
            }
            else
            {
                // An existing role is an operator-managed thing: its
                // membership and its permissions are kept. New default
                // grants reach it only for permissions that just entered
                // the catalog in this release — the rule in the class
                // documentation.
                wanted = declared
                    .Where(newlyCataloguedPermissions.Contains)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Nothing new for an existing role means no query and no save; this is the usual
                // path on a restart without an upgrade.
                if (wanted.Count == 0)
                {
                    continue;
                }
            }

            // Grant them through the table — only the defaults that have no
            // grant yet, so the existing grants stay.
            List<Guid> permissionIds = await _dbContext.Permissions
                .Where(permission => wanted.Contains(permission.SystemName))
                .Select(permission => permission.Id)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // The lookup is scoped to this role and to the wanted ids only, so grants the operator
            // added by hand for other permissions never count toward or against the missing set.
            List<Guid> granted = await _dbContext.RolePermissions
                .Where(grant => grant.RoleId == role.Id && permissionIds.Contains(grant.PermissionId))
                .Select(grant => grant.PermissionId)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Only permission rows that exist in the table are considered; a declared name with no
            // Permissions row drops out of permissionIds, so for example 3 wanted names with 2
            // rows and 1 existing grant leave 1 missing.
            var missing = permissionIds.Except(granted).ToList();
            if (missing.Count == 0)
            {
                continue;
            }
            foreach (Guid permissionId in missing)
            {
                _dbContext.RolePermissions.Add(new RolePermission
                {
                    RoleId = role.Id,
                    PermissionId = permissionId,
                });
            }
            // Saving once per role keeps each role's grants in one batch; a failure here stops the
            // seeding for the remaining roles, since the exception is not caught.
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // Cached permission lookups would otherwise keep serving the grants from before this
            // save.
            _permissionChecker.InvalidateCache();
            _logger.LogInformation("Seeded the default role {Role} with {Count} permission(s).", group.Key, missing.Count);
        }
    }

    /// <summary>
    /// Places <paramref name="user"/> into <paramref name="roleName"/> when
    /// the account is brand new, which is how a self-registered member
    /// reaches the default role.
    /// </summary>
    /// <param name="user">The newly created account.</param>
    /// <param name="roleName">The configured default role; empty assigns no role.</param>
    /// <param name="cancellationToken">The token to observe while saving.</param>
    public async Task AssignDefaultRoleAsync(AppUser user, string roleName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Cancellation is observed only before any work starts; the role calls below take no
        // token.
        cancellationToken.ThrowIfCancellationRequested();

        // A null or whitespace-only name is treated like an empty one and assigns no role.
        string name = roleName?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            return;
        }
        // The check ignores casing, as the role lookup below does, so any casing of "SuperAdmin"
        // is refused.
        if (string.Equals(name, "SuperAdmin", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Refusing to assign the SuperAdmin role to a self-registered account.");
            return;
        }
        // Checked first so a missing role is logged and skipped rather than surfacing as a failed
        // IdentityResult from AddToRoleAsync.
        if (!await _roleManager.RoleExistsAsync(name).ConfigureAwait(false))
        {
            _logger.LogWarning("The configured default member role {Role} does not exist; the new account got no role.", name);
            return;
        }

        // AddToRoleAsync reports failure in its result rather than throwing, for example when the
        // user already holds the role; that case is logged and returns without touching the cache.
        IdentityResult result = await _userManager.AddToRoleAsync(user, name).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            _logger.LogWarning("Adding user {UserId} to the default role {Role} failed: {Errors}", user.Id, name, string.Join("; ", result.Errors.Select(error => error.Description)));
            return;
        }
        // Only a successful membership change clears the cache, so the new account's permissions
        // are recomputed on its next check.
        _permissionChecker.InvalidateCache();
    }
}
