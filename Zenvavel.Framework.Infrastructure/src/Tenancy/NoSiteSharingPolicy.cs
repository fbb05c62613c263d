using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Infrastructure.Tenancy;

/// <summary>
/// The single-site policy: nothing is shared.
/// </summary>
internal sealed class NoSiteSharingPolicy : ISiteSharingPolicy
{
    /// <summary>
    /// Always false, so PoolSiteId resolves to the active site and the pool leg matches only the
    /// site's own rows.
    /// </summary>
    public bool IsShared(string pool) => false;
}
