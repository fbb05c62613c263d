namespace Zenvavel.Framework.Infrastructure.Storage;

/// <summary>
/// Resolves physical file-storage roots from options and an optional per-site resolver.
/// </summary>
public static class FileSystemStorageRoots
{
    /// <summary>
    /// How a path is compared with a root: ignoring letter case only on platforms whose file systems are
    /// case-insensitive by default.
    /// </summary>
    public static readonly StringComparison PathComparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    /// <summary>Absolute path of the installation storage root (from <see cref="FileSystemStorageOptions.RootPath"/>).</summary>
    public static string InstallationRoot(this FileSystemStorageOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (!string.IsNullOrWhiteSpace(options.RootPath))
        {
            // A relative RootPath resolves against the process's current directory.
            return Path.GetFullPath(options.RootPath);
        }

        throw new InvalidOperationException(
            $"{nameof(FileSystemStorageOptions)}.{nameof(FileSystemStorageOptions.RootPath)} is not configured.");
    }

    /// <summary>Absolute root for the current site via <see cref="IStorageRootResolver"/>.</summary>
    public static string SiteRoot(this FileSystemStorageOptions options, IStorageRootResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);

        var installationRoot = options.InstallationRoot();
        // The resolver always receives an absolute installation root.
        var siteRoot = resolver.Resolve(installationRoot);

        // The result is normalized again because a resolver may return a relative or unnormalized
        // path, and FileSystemFileStorage prefix-compares against this exact string.
        return Path.GetFullPath(siteRoot);
    }
}
