namespace Zenvavel.Framework.Infrastructure.Storage;

/// <summary>Default resolver that maps the installation root to itself (no per-site sharding).</summary>
internal sealed class InstallationStorageRootResolver : IStorageRootResolver
{
    /// <summary>
    /// Every site gets the installation root unchanged, so all sites share one tree.
    /// </summary>
    public string Resolve(string installationRoot) => installationRoot;
}
