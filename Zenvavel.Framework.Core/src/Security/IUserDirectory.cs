/*
 * Looks up user entries by id, user name, e-mail or permission; each single lookup can answer
 * null.
 */
namespace Zenvavel.Framework.Core.Security;

/// <summary>Looks users up.</summary>
public interface IUserDirectory
{
    Task<UserDirectoryEntry?> FindAsync(Guid id, CancellationToken cancellationToken = default);

    Task<UserDirectoryEntry?> FindByUserNameAsync(string userName, CancellationToken cancellationToken = default);

    Task<UserDirectoryEntry?> FindByEmailAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>The users found among <paramref name="ids"/>, keyed by id.</summary>
    Task<IReadOnlyDictionary<Guid, UserDirectoryEntry>> FindManyAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default);

    /// <summary>
    /// The permission is given by name as a string; take defaults to 200.
    /// </summary>
    Task<IReadOnlyList<UserDirectoryEntry>> GetUsersGrantedPermissionAsync(string permission, int take = 200, CancellationToken cancellationToken = default);

    /// <summary>
    /// A yes-or-no check for one user, where the list form returns entries.
    /// </summary>
    Task<bool> IsUserGrantedPermissionAsync(Guid userId, string permission, CancellationToken cancellationToken = default);
}
