using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Identity.Security;

/// <summary>
/// Denies every permission. Bound on the public host, which never serves the
/// panel or the Admin area, so any <c>[Authorize(Policy = Permission …)]</c>
/// attribute that leaks there fails closed instead of evaluating against a
/// missing <c>PermissionChecker</c> registration.
/// </summary>
internal sealed class DenyAllPermissionChecker : IPermissionChecker
{
    /// <summary>
    /// One shared empty set is enough because every user resolves to the same nothing; callers must
    /// not cast it back and add to it.
    /// </summary>
    private static readonly IReadOnlySet<string> Empty = new HashSet<string>();

    public Task<bool> IsGrantedAsync(string permission, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public Task<IReadOnlySet<string>> GetEffectivePermissionsAsync(Guid userId, CancellationToken cancellationToken = default) =>
        Task.FromResult(Empty);

    /// <summary>
    /// Nothing is cached here, so there is nothing to evict.
    /// </summary>
    public void InvalidateCache()
    {
    }
}
