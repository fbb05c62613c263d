using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Identity.Security;

/// <summary>
/// The single-installation answer: no site keeps a role mapping of its own, so every user's global roles
/// apply on every site.
/// </summary>
internal sealed class InstallationRoleResolver : ISiteRoleResolver
{
    public Task<IReadOnlyList<Guid>?> GetRoleIdsAsync(Guid userId, int siteId, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<Guid>?>(null);
}
