/*
 * Lets an administrator list, inspect, create, edit and activate or deactivate user accounts on
 * top of the ASP.NET Core Identity user and role managers and the platform database context.
 * Listing and edit views are read without change tracking and combine user rows with role
 * memberships, external logins, two-factor status and direct permission grants. Writes go through
 * the user manager first, then through ApplyRolesAsync and ReplaceDirectPermissionsAsync, which
 * compute differences against what is stored. The role named "SuperAdmin" is kept out of every
 * assignable list and every role diff, so these methods never grant or revoke it. Calls that can
 * change roles or grants end by invalidating the permission checker's cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Security.ExternalAuth;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Models;

namespace Zenvavel.Platform.Features.Identity.Services;

public sealed class UserAdminService
{
    private readonly UserManager<AppUser> _userManager;
    private readonly RoleManager<AppRole> _roleManager;
    private readonly PlatformDbContext _dbContext;
    /// <summary>
    /// Supplies the known permissions; used to drop unknown names before saving and to group direct
    /// grants for the edit view.
    /// </summary>
    private readonly IPermissionCatalog _permissionCatalog;
    /// <summary>
    /// Only its cache invalidation is used here, after role or permission changes.
    /// </summary>
    private readonly IPermissionChecker _permissionChecker;
    /// <summary>
    /// Maps a stored registration source key to the descriptor shown in lists, filters and the edit
    /// view.
    /// </summary>
    private readonly IRegistrationSourceCatalog _registrationSources;
    private readonly IExternalLoginProviderCatalog _externalProviders;
    /// <summary>
    /// Supplies stored TOTP state, which the edit view merges with the Identity two-factor flag.
    /// </summary>
    private readonly IUserTwoFactorManager _twoFactor;

    public UserAdminService(UserManager<AppUser> userManager, RoleManager<AppRole> roleManager, PlatformDbContext dbContext, IPermissionCatalog catalog, IPermissionChecker permissionChecker, IRegistrationSourceCatalog registrationSources, IExternalLoginProviderCatalog externalProviders, IUserTwoFactorManager twoFactor)
    {
        this._userManager = userManager;
        this._roleManager = roleManager;
        this._dbContext = dbContext;
        this._permissionCatalog = catalog;
        this._permissionChecker = permissionChecker;
        this._registrationSources = registrationSources;
        this._externalProviders = externalProviders;
        this._twoFactor = twoFactor;
    }

    /// <summary>
    /// Builds one page of users with their role names, optionally filtered by a search term and an
    /// exact registration source. Users are counted and paged in the database, and then the roles
    /// for just that page are fetched in a single extra query.
    /// </summary>
    public async Task<PagedResult<UserListItem>> GetUsersAsync(PagedQuery query, string? registrationSource = null, CancellationToken cancellationToken = default)
    {
        // Search, Sort, SortDescending, Page and PageSize are all read from the normalized query.
        query = query.Normalize(200);
        IQueryable<AppUser> users = _userManager.Users.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            string term = query.Search.Trim();
            // The term is matched against user name, email and display name; the null checks skip
            // optional columns that have no value.
            users = users.Where(user => user.UserName!.Contains(term) || (user.Email != null && user.Email.Contains(term)) || (user.DisplayName != null && user.DisplayName.Contains(term)));
        }

        if (!string.IsNullOrWhiteSpace(registrationSource))
        {
            string source = registrationSource.Trim();
            // The source is compared for exact equality after trimming, so surrounding spaces in
            // the filter value do not matter.
            users = users.Where(user => user.RegistrationSource == source);
        }

        // Counting happens before sorting and paging, so the total covers every user that matches
        // the filters and not only the returned page.
        int total = await users.CountAsync(cancellationToken).ConfigureAwait(false);
        // An unknown or missing sort key falls back to the user name, and the direction still
        // follows SortDescending.
        users = query.Sort?.ToLowerInvariant() switch
        {
            "email" when query.SortDescending => users.OrderByDescending(user => user.Email),
            "email" => users.OrderBy(user => user.Email),
            "displayname" when query.SortDescending => users.OrderByDescending(user => user.DisplayName),
            "displayname" => users.OrderBy(user => user.DisplayName),
            "registrationsource" when query.SortDescending => users.OrderByDescending(user => user.RegistrationSource),
            "registrationsource" => users.OrderBy(user => user.RegistrationSource),
            "createdonutc" when query.SortDescending => users.OrderByDescending(user => user.CreatedOnUtc),
            "createdonutc" => users.OrderBy(user => user.CreatedOnUtc),
            _ when query.SortDescending => users.OrderByDescending(user => user.UserName),
            _ => users.OrderBy(user => user.UserName)
        };

        // Skip uses a one-based page number: with Page 3 and PageSize 20 it skips 40 rows and
        // takes rows 41 to 60.
        var page = await users
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .Select(user => new { user.Id, user.UserName, user.Email, user.DisplayName, user.IsActive, user.RegistrationSource, user.ProfileCompletedOnUtc })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // IsSuperAdmin starts as false and Roles starts empty; both are replaced below once
        // memberships are known.
        List<UserListItem> items = page
            .Select(user => new UserListItem(user.Id, user.UserName!, user.Email, user.DisplayName, user.IsActive, false, Array.Empty<string>(),
                _registrationSources.Resolve(user.RegistrationSource), user.ProfileCompletedOnUtc is not null))
            .ToList();

        var pageIds = items.Select(user => user.Id).ToList();
        // Joins the user-role link table to roles for the page's ids only, so the cost grows with
        // page size rather than with the number of users.
        var rows = await _dbContext.Set<IdentityUserRole<Guid>>()
            .Where(userRole => pageIds.Contains(userRole.UserId))
            .Join(_roleManager.Roles, userRole => userRole.RoleId, role => role.Id, (userRole, role) => new { userRole.UserId, role.Name, role.IsSystemRole })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Users who hold no role have no dictionary entry and get an empty role array below.
        Dictionary<Guid, List<(string? Name, bool IsSystemRole)>> byUser = rows.GroupBy(membership => membership.UserId)
            .ToDictionary(group => group.Key, group => group.Select(role => (role.Name, role.IsSystemRole)).ToList());

        return new PagedResult<UserListItem>(items.Select(user =>
        {
            (string? Name, bool IsSystemRole)[] roles = byUser.TryGetValue(user.Id, out var list) ? list.ToArray() : Array.Empty<(string?, bool)>();
            // "SuperAdmin" is matched ordinally and listed first. For example, roles Editor and
            // SuperAdmin give IsSuperAdmin true and Roles [SuperAdmin, Editor]; other roles keep
            // the order the query returned them in.
            return user with { IsSuperAdmin = roles.Any(role => string.Equals(role.Name, "SuperAdmin", StringComparison.Ordinal)), Roles = roles.Where(role => string.Equals(role.Name, "SuperAdmin", StringComparison.Ordinal)).Select(role => role.Name!).Concat(roles
                .Where(role => !string.Equals(role.Name, "SuperAdmin", StringComparison.Ordinal))
                .Select(role => role.Name!))
                .ToArray() };
        }).ToList(), query.Page, query.PageSize, total);
    }

    /// <summary>
    /// Returns one filter entry per distinct stored registration source, with its user count,
    /// sorted by the descriptor's Order and then ordinally by Key.
    /// </summary>
    public async Task<IReadOnlyList<RegistrationSourceFilter>> GetRegistrationSourceFiltersAsync(string? selected = null, CancellationToken cancellationToken = default)
    {
        var rows = await _userManager.Users
            .AsNoTracking()
            .GroupBy(user => user.RegistrationSource)
            .Select(group => new { Source = group.Key, Count = group.Count() })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var filters = new List<RegistrationSourceFilter>();
        filters.AddRange(rows
            .Select(row => new RegistrationSourceFilter(
                this._registrationSources.Resolve(row.Source),
                row.Count,
                string.Equals(row.Source, selected, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(filter => filter.Source.Order)
            .ThenBy(filter => filter.Source.Key, StringComparer.Ordinal));
        return filters;
    }

    /// <summary>
    /// A new user has no memberships, so the empty set leaves every assignable role unselected.
    /// </summary>
    public async Task<UserCreateModel> BuildCreateModelAsync(CancellationToken cancellationToken = default) => new()
    {
        Roles = await GetAssignableRolesAsync(new HashSet<Guid>(), cancellationToken).ConfigureAwait(false)
    };

    /// <summary>
    /// Assembles the edit view for one user, or returns null when no user has that id. It runs a
    /// separate query for roles, direct grants, super-admin membership, external logins and
    /// two-factor status.
    /// </summary>
    public async Task<UserEditModel?> GetForEditAsync(Guid id, CancellationToken cancellationToken = default)
    {
        AppUser? user = await _userManager.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            return null;
        }

        var roleRows = await _dbContext.Set<IdentityUserRole<Guid>>().AsNoTracking()
            .Where(userRole => userRole.UserId == id)
            .Select(userRole => userRole.RoleId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        HashSet<Guid> roleIds = roleRows.ToHashSet();

        var permissionRows = await _dbContext.UserPermissions.AsNoTracking()
            .Where(grant => grant.UserId == id)
            .Select(grant => grant.Permission.SystemName)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Only the grant's permission system name is kept, which is later matched against the
        // catalog without regard to case.
        List<string> direct = permissionRows!;

        var isSuperAdmin = await IsSuperAdminAsync(user).ConfigureAwait(false);

        List<string> externalLogins = await _dbContext.Set<IdentityUserLogin<Guid>>()
            .AsNoTracking()
            .Where(login => login.UserId == id)
            .Select(login => login.LoginProvider)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        TotpAccountStatus twoFactor = await _twoFactor.GetStatusAsync(id, cancellationToken).ConfigureAwait(false);
        return new UserEditModel
        {
            Id = user.Id,
            UserName = user.UserName!,
            Email = user.Email,
            DisplayName = user.DisplayName,
            IsActive = user.IsActive,
            IsSuperAdmin = isSuperAdmin,
            RegistrationSource = this._registrationSources.Resolve(user.RegistrationSource),
            CreatedOnUtc = user.CreatedOnUtc,
            ProfileCompletedOnUtc = user.ProfileCompletedOnUtc,
            ExternalLogins = externalLogins.Select(provider => _externalProviders.Find(provider)?.DisplayName ?? provider).ToArray(),
            IsTwoFactorEnabled = twoFactor.IsEnabled || user.TwoFactorEnabled,
            TwoFactorEnabledOnUtc = twoFactor.EnabledOnUtc,
            HasPendingTwoFactorEnrollment = twoFactor.HasPendingEnrollment,
            TwoFactorEnrollmentExpiresOnUtc = twoFactor.PendingExpiresOnUtc,
            UnusedTwoFactorRecoveryCodes = twoFactor.UnusedRecoveryCodes,
            TwoFactorLockedUntilUtc = twoFactor.LockedUntilUtc,
            Roles = await GetAssignableRolesAsync(roleIds, cancellationToken).ConfigureAwait(false),
            DirectPermissions = PermissionGroupBuilder.Build(_permissionCatalog, direct.ToHashSet(StringComparer.OrdinalIgnoreCase))
        };
    }

    /// <summary>
    /// Creates an active, email-confirmed user with registration source "admin", then applies the
    /// chosen roles. If creation fails, Identity's errors are returned and no roles are touched.
    /// </summary>
    public async Task<Result> CreateAsync(UserCreateModel input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        AppUser user = new()
        {
            UserName = input.UserName.Trim(),
            Email = input.Email.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(input.DisplayName) ? input.UserName.Trim() : input.DisplayName.Trim(),
            EmailConfirmed = true,
            IsActive = true,
            RegistrationSource = "admin",
            RegistrationConfirmedOnUtc = DateTimeOffset.UtcNow
        };

        IdentityResult result = await _userManager.CreateAsync(user, input.Password).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return Result.Failure(ToError(result));
        }

        // Runs only after the user row exists, because role assignment needs a persisted user. A
        // role failure is reported, but the account stays created.
        IdentityResult roles = await ApplyRolesAsync(user, input.SelectedRoleIds, cancellationToken).ConfigureAwait(false);
        // Called whether or not role assignment succeeded.
        _permissionChecker.InvalidateCache();
        return roles.Succeeded ? Result.Success() : Result.Failure(ToError(roles));
    }

    /// <summary>
    /// Saves email, display name and active flag, then replaces roles and direct grants for anyone
    /// who is not a super administrator.
    /// </summary>
    public async Task<Result> UpdateAsync(UserEditModel input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        AppUser? user = await _userManager.FindByIdAsync(input.Id.ToString()).ConfigureAwait(false);
        if (user is null)
        {
            return Result.Failure(new Error("user.not_found", "User not found."));
        }

        // A null email or display name is stored as null; any other value is trimmed first.
        user.Email = input.Email?.Trim();
        user.DisplayName = input.DisplayName?.Trim();
        user.IsActive = input.IsActive;
        // When this fails, the method returns before roles or grants are looked at.
        IdentityResult update = await _userManager.UpdateAsync(user).ConfigureAwait(false);
        if (!update.Succeeded)
        {
            return Result.Failure(ToError(update));
        }

        // A super administrator's role memberships and direct grants are not edited here.
        if (!await IsSuperAdminAsync(user).ConfigureAwait(false))
        {
            IdentityResult roles = await ApplyRolesAsync(user, input.SelectedRoleIds, cancellationToken).ConfigureAwait(false);
            if (!roles.Succeeded)
            {
                // Removals may already be saved even when adding roles fails, so the cache is
                // cleared on this path too.
                _permissionChecker.InvalidateCache();
                return Result.Failure(ToError(roles));
            }

            // Runs only after roles succeed, so a role failure leaves the direct grants as they
            // were.
            await ReplaceDirectPermissionsAsync(user.Id, input.SelectedPermissionNames, cancellationToken).ConfigureAwait(false);
        }

        _permissionChecker.InvalidateCache();
        return Result.Success();
    }

    /// <summary>
    /// Only deactivation is refused for a SuperAdmin member; activating one goes through. A missing
    /// user gives a "user.not_found" failure.
    /// </summary>
    public async Task<Result> SetActiveAsync(Guid id, bool isActive, CancellationToken cancellationToken = default)
    {
        AppUser? user = await _userManager.FindByIdAsync(id.ToString()).ConfigureAwait(false);
        if (user is null)
        {
            return Result.Failure(new Error("user.not_found", "User not found."));
        }

        if (!isActive && await IsSuperAdminAsync(user).ConfigureAwait(false))
        {
            return Result.Failure(new Error("user.superadmin_protected", "A SuperAdmin account cannot be deactivated."));
        }

        user.IsActive = isActive;
        IdentityResult result = await _userManager.UpdateAsync(user).ConfigureAwait(false);
        return result.Succeeded ? Result.Success() : Result.Failure(ToError(result));
    }

    /// <summary>
    /// Lists every role except SuperAdmin, ordered by name, and flags the ones whose ids are in
    /// selectedIds.
    /// </summary>
    private async Task<IReadOnlyList<RoleChoice>> GetAssignableRolesAsync(ISet<Guid> selectedIds, CancellationToken cancellationToken)
    {
        var roles = await _roleManager.Roles.AsNoTracking()
            .Where(role => role.Name != "SuperAdmin")
            .OrderBy(role => role.Name)
            .Select(role => new { role.Id, role.Name })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var choices = new List<RoleChoice>();
        choices.AddRange(roles.Select(role => new RoleChoice(role.Id, role.Name!, selectedIds.Contains(role.Id))));
        return choices;
    }

    /// <summary>
    /// Makes the user's memberships, apart from SuperAdmin, match the selected ids by removing and
    /// adding only the difference. Ids that are unknown or belong to SuperAdmin are ignored.
    /// </summary>
    private async Task<IdentityResult> ApplyRolesAsync(AppUser user, IReadOnlyCollection<Guid> selectedRoleIds, CancellationToken cancellationToken)
    {
        var roles = await _roleManager.Roles.AsNoTracking()
            .Where(role => role.Name != "SuperAdmin")
            .Select(role => new { role.Id, role.Name })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        HashSet<string> desired = roles
            .Where(role => selectedRoleIds.Contains(role.Id))
            .Select(role => role.Name!)
            .ToHashSet(StringComparer.Ordinal);
        // SuperAdmin is dropped from the current set as well, so it is never placed in toRemove.
        HashSet<string> current = (await _userManager.GetRolesAsync(user).ConfigureAwait(false))
            .Where(name => !string.Equals(name, "SuperAdmin", StringComparison.Ordinal))
            .ToHashSet(StringComparer.Ordinal);

        // With current {Editor, Viewer} and desired {Viewer, Auditor}, Editor is removed and
        // Auditor added, while Viewer is left untouched.
        List<string> toRemove = current.Except(desired).ToList();
        List<string> toAdd = desired.Except(current).ToList();

        if (toRemove.Count > 0)
        {
            IdentityResult removed = await _userManager.RemoveFromRolesAsync(user, toRemove).ConfigureAwait(false);
            if (!removed.Succeeded)
            {
                // When removal fails, nothing is added and the failed result is returned
                // unchanged.
                return removed;
            }
        }

        if (toAdd.Count > 0)
        {
            return await _userManager.AddToRolesAsync(user, toAdd).ConfigureAwait(false);
        }

        // Reached when there was nothing to add, whether or not anything was removed.
        return IdentityResult.Success;
    }

    /// <summary>
    /// Makes the user's direct grants match the selected names that exist in the catalog, deleting
    /// and inserting only the differences and saving them in one call.
    /// </summary>
    private async Task ReplaceDirectPermissionsAsync(Guid userId, IEnumerable<string> selectedNames, CancellationToken cancellationToken)
    {
        HashSet<string> valid = selectedNames.Where(name => _permissionCatalog.Find(name) is not null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty selection skips the database lookup and leads to every current grant being
        // removed.
        HashSet<Guid> desiredIds = valid.Count == 0
            ? new HashSet<Guid>()
            : (await _dbContext.Permissions.Where(permission => valid.Contains(permission.SystemName)).Select(permission => permission.Id).ToListAsync(cancellationToken).ConfigureAwait(false)).ToHashSet();

        List<UserPermission> currentGrants = await _dbContext.UserPermissions.Where(grant => grant.UserId == userId).ToListAsync(cancellationToken).ConfigureAwait(false);
        HashSet<Guid> currentIds = currentGrants.Select(grant => grant.PermissionId).ToHashSet();

        // Grants that are already present and still wanted stay, so rows are not deleted and then
        // created again for the same permission.
        _dbContext.UserPermissions.RemoveRange(currentGrants.Where(grant => !desiredIds.Contains(grant.PermissionId)));
        foreach (Guid id in desiredIds.Where(id => !currentIds.Contains(id)))
        {
            _dbContext.UserPermissions.Add(new UserPermission { UserId = userId, PermissionId = id });
        }

        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> IsSuperAdminAsync(AppUser user) => await _userManager.IsInRoleAsync(user, "SuperAdmin").ConfigureAwait(false);

    /// <summary>
    /// Joins all Identity error descriptions with "; " into one error with code
    /// "identity.user_error".
    /// </summary>
    private static Error ToError(IdentityResult result) => new("identity.user_error", string.Join("; ", result.Errors.Select(error => error.Description)));
}
