/*
 * Reads user records from the platform database, turns them into directory entries, and answers
 * which users hold a given permission. Each user lookup is a no-tracking query that pulls only six
 * columns into a private record, and a shared mapper turns that record into an entry with a
 * display-name fallback. Permission checks combine three sources: roles linked to the permission,
 * permission claims stored directly on the user, and membership in the role named "SuperAdmin".
 * Two private helpers turn permission and role names into ids before those queries run.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Identity.Services;

internal sealed class UserDirectory : IUserDirectory
{
    private readonly PlatformDbContext dbContext;

    public UserDirectory(PlatformDbContext dbContext)
    {
        this.dbContext = dbContext;
    }

    public async Task<UserDirectoryEntry?> FindAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The projection in Select means only these six columns are read, and no-tracking leaves
        // the context's change tracker untouched.
        var user = await dbContext.Set<Domain.AppUser>()
            .AsNoTracking()
            .Where(item => item.Id == id)
            .Select(item => new UserProjection(
                item.Id,
                item.DisplayName,
                item.UserName,
                item.Email,
                item.IsActive,
                item.PhoneNumber))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        return user is null ? null : ToEntry(user);
    }

    public async Task<UserDirectoryEntry?> FindByUserNameAsync(string userName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userName);

        // Trimming and upper-casing with the invariant culture turns " alice " into "ALICE". It
        // only matches if the stored normalized name was produced the same way.
        var normalized = userName.Trim().ToUpperInvariant();
        var user = await dbContext.Set<Domain.AppUser>()
            .AsNoTracking()
            .Where(item => item.NormalizedUserName == normalized)
            .Select(item => new UserProjection(
                item.Id,
                item.DisplayName,
                item.UserName,
                item.Email,
                item.IsActive,
                item.PhoneNumber))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        return user is null ? null : ToEntry(user);
    }

    public async Task<UserDirectoryEntry?> FindByEmailAsync(string email, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(email);

        var normalized = email.Trim().ToUpperInvariant();
        var user = await dbContext.Set<Domain.AppUser>()
            .AsNoTracking()
            .Where(item => item.NormalizedEmail == normalized)
            .OrderBy(item => item.Id)
            .Select(item => new UserProjection(
                item.Id,
                item.DisplayName,
                item.UserName,
                item.Email,
                item.IsActive,
                item.PhoneNumber))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        return user is null ? null : ToEntry(user);
    }

    public async Task<IReadOnlyDictionary<Guid, UserDirectoryEntry>> FindManyAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // An empty input returns an empty dictionary without a database round-trip.
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, UserDirectoryEntry>();
        }

        // Duplicates are removed before the limit is checked, so 600 ids with 400 distinct values
        // pass, while 501 distinct ids throw.
        var distinctIds = ids.Distinct().ToList();
        if (distinctIds.Count > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(ids), "At most 500 user ids can be resolved in one request.");
        }

        var users = await dbContext.Set<Domain.AppUser>()
            .AsNoTracking()
            .Where(item => distinctIds.Contains(item.Id))
            .Select(item => new UserProjection(
                item.Id,
                item.DisplayName,
                item.UserName,
                item.Email,
                item.IsActive,
                item.PhoneNumber))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Ids with no matching user are simply absent from the result, so callers must look
        // entries up with TryGetValue rather than the indexer.
        return users.ToDictionary(item => item.Id, ToEntry);
    }

    public async Task<IReadOnlyList<UserDirectoryEntry>> GetUsersGrantedPermissionAsync(string permission, int take = 200, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(permission);
        // An unknown permission name ends the call with an empty array, and no role or user
        // queries run.
        var permissionId = await GetPermissionIdAsync(permission, cancellationToken).ConfigureAwait(false);
        if (!permissionId.HasValue)
        {
            return Array.Empty<UserDirectoryEntry>();
        }

        // When no SuperAdmin role exists, only role-permission links and claims grant the
        // permission.
        var superAdminRoleId = await GetSuperAdminRoleIdAsync(cancellationToken).ConfigureAwait(false);

        // These two id queries are not executed here. They stay IQueryable and are composed into
        // the user query below as subqueries.
        var roleUserIds = dbContext.Set<IdentityUserRole<Guid>>()
            .AsNoTracking()
            .Where(item => dbContext.Set<Domain.RolePermission>()
                               .Any(rolePermission => rolePermission.RoleId == item.RoleId && rolePermission.PermissionId == permissionId.Value) ||
                           (superAdminRoleId.HasValue && item.RoleId == superAdminRoleId.Value))
            .Select(item => item.UserId);

        var claimUserIds = dbContext.Set<IdentityUserClaim<Guid>>()
            .AsNoTracking()
            .Where(item => item.ClaimType == AuthorizationPermissions.ClaimType && item.ClaimValue == permission)
            .Select(item => item.UserId);

        // A user holding the permission through both a role and a claim appears twice in this
        // sequence. Filtering users with Contains still yields that user once.
        var userIds = roleUserIds.Concat(claimUserIds);

        var existingUsers = await dbContext.Set<Domain.AppUser>()
            .AsNoTracking()
            .Where(item => userIds.Contains(item.Id))
            .Take(Math.Max(1, take))
            .Select(item => new UserProjection(
                item.Id,
                item.DisplayName,
                item.UserName,
                item.Email,
                item.IsActive,
                item.PhoneNumber))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return existingUsers.Select(ToEntry).ToArray();
    }

    public async Task<bool> IsUserGrantedPermissionAsync(Guid userId, string permission, CancellationToken cancellationToken = default)
    {
        // The result is a bool: true when any role the user belongs to links to a permission with
        // this system name. The checks run from role link to claim to super-admin, and each later
        // query runs only when the earlier ones found nothing.
        var roleId = await dbContext.Set<Domain.RolePermission>()
            .AsNoTracking()
            .Where(item => item.Permission!.SystemName == permission &&
                           dbContext.Set<IdentityUserRole<Guid>>()
                               .Any(userRole => userRole.UserId == userId && userRole.RoleId == item.RoleId))
            .Select(item => item.RoleId)
            .AnyAsync(cancellationToken)
            .ConfigureAwait(false);

        if (roleId)
        {
            return true;
        }

        var claimMatch = await dbContext.Set<IdentityUserClaim<Guid>>()
            .AsNoTracking()
            .AnyAsync(
                item => item.UserId == userId &&
                        item.ClaimType == AuthorizationPermissions.ClaimType &&
                        item.ClaimValue == permission,
                cancellationToken)
            .ConfigureAwait(false);

        if (claimMatch)
        {
            return true;
        }

        // The super-admin check costs two queries, a role lookup and then a membership test, which
        // is why it runs last.
        var superAdminRoleId = await GetSuperAdminRoleIdAsync(cancellationToken).ConfigureAwait(false);
        if (!superAdminRoleId.HasValue)
        {
            return false;
        }

        return await dbContext.Set<IdentityUserRole<Guid>>()
            .AsNoTracking()
            .AnyAsync(item => item.UserId == userId && item.RoleId == superAdminRoleId.Value, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no permission has this system name.
    /// </summary>
    private async Task<Guid?> GetPermissionIdAsync(string permission, CancellationToken cancellationToken)
    {
        return await dbContext.Set<Domain.Permission>()
            .AsNoTracking()
            .Where(item => item.SystemName == permission)
            .Select(item => (Guid?)item.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Matches the role's Name column exactly, not its normalized name.
    /// </summary>
    private async Task<Guid?> GetSuperAdminRoleIdAsync(CancellationToken cancellationToken)
    {
        return await dbContext.Set<Domain.AppRole>()
            .AsNoTracking()
            .Where(role => role.Name == "SuperAdmin")
            .Select(role => (Guid?)role.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    private static UserDirectoryEntry ToEntry(UserProjection user)
    {
        // With UserName null and Email "a@x", the fallback is "a@x". A whitespace DisplayName then
        // also becomes "a@x". The fallback also fills the entry's user-name slot, so that value is
        // never null even when the column is.
        var fallback = user.UserName ?? user.Email ?? user.Id.ToString();
        var displayName = string.IsNullOrWhiteSpace(user.DisplayName) ? fallback : user.DisplayName;
        return new UserDirectoryEntry(user.Id, displayName, fallback, user.Email, user.IsActive, user.PhoneNumber);
    }

    /// <summary>
    /// Holds only the columns the mapper needs. DisplayName and UserName are declared non-nullable,
    /// but the mapper still handles null and blank values.
    /// </summary>
    private sealed record UserProjection(
        Guid Id,
        string DisplayName,
        string UserName,
        string? Email,
        bool IsActive,
        string? PhoneNumber);
}
