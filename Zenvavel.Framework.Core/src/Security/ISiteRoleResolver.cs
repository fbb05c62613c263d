namespace Zenvavel.Framework.Core.Security;

/// <summary>Maps a user's roles per site.</summary>
public interface ISiteRoleResolver
{
    /// <summary>
    /// The ids of the roles the user holds on <paramref name="siteId"/>; null when the site has no mapping of
    /// its own and the user's global roles apply.
    /// </summary>
    Task<IReadOnlyList<Guid>?> GetRoleIdsAsync(Guid userId, int siteId, CancellationToken cancellationToken = default);
}
