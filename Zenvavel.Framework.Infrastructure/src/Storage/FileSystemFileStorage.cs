/*
 * Maps a container and file name to a file under the current site's storage root, and saves,
 * opens, checks or deletes it there. Every operation first goes through GetSafeFullPath, which
 * resolves the site root on each call and rejects names that would land outside that root. Only
 * SaveAsync does real asynchronous work and uses the cancellation token; the other methods finish
 * synchronously.
 */
namespace Zenvavel.Framework.Infrastructure.Storage;

using Microsoft.Extensions.Options;

using Zenvavel.Framework.Core.Storage;

internal sealed class FileSystemFileStorage : IFileStorage
{
    private readonly IOptions<FileSystemStorageOptions> _options;
    private readonly IStorageRootResolver _roots;

    public FileSystemFileStorage(IOptions<FileSystemStorageOptions> options, IStorageRootResolver roots)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(roots);
        _options = options;
        _roots = roots;
    }

    /// <inheritdoc />
    public async Task<string> SaveAsync(
        string container,
        string fileName,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);

        var fullPath = GetSafeFullPath(container, fileName);
        // Creates any missing folders, including nested ones when the container or file name
        // contains separators.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        // FileMode.Create replaces an existing file with the same name.
        await using var fileStream = new FileStream(
                                         fullPath,
                                         FileMode.Create,
                                         FileAccess.Write,
                                         FileShare.None,
                                         bufferSize: 81920,
                                         useAsync: true);

        await content.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);

        // The returned key is built from the arguments as passed, not from the resolved path.
        return $"{container}/{fileName}";
    }

    /// <inheritdoc />
    public Task<Stream?> OpenReadAsync(string container, string fileName, CancellationToken cancellationToken = default)
    {
        var fullPath = GetSafeFullPath(container, fileName);

        // Returns null when the file is absent; otherwise the caller owns the stream, and
        // FileShare.Read lets other readers open the same file.
        return !File.Exists(fullPath)
            ? Task.FromResult<Stream?>(null)
            : Task.FromResult<Stream?>(new FileStream(
                                           fullPath,
                                           FileMode.Open,
                                           FileAccess.Read,
                                           FileShare.Read,
                                           bufferSize: 81920,
                                           useAsync: true));
    }

    /// <inheritdoc />
    public Task<bool> ExistsAsync(string container, string fileName, CancellationToken cancellationToken = default)
    {
        var fullPath = GetSafeFullPath(container, fileName);
        return Task.FromResult(File.Exists(fullPath));
    }

    /// <inheritdoc />
    public Task<bool> DeleteAsync(string container, string fileName, CancellationToken cancellationToken = default)
    {
        var fullPath = GetSafeFullPath(container, fileName);

        // Returns false for a missing file rather than throwing.
        if (!File.Exists(fullPath))
        {
            return Task.FromResult(false);
        }

        File.Delete(fullPath);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Null or empty names throw before anything else. For example, with root "/data/site",
    /// container "docs" and file "../../etc/x", the path resolves to "/etc/x" and is rejected.
    /// </summary>
    private string GetSafeFullPath(string container, string fileName)
    {
        ArgumentException.ThrowIfNullOrEmpty(container);
        ArgumentException.ThrowIfNullOrEmpty(fileName);

        if (Path.IsPathRooted(container) || Path.IsPathRooted(fileName))
        {
            throw new ArgumentException("Container and file name must be relative paths.");
        }

        // The root is resolved on every call, so the per-site resolver is consulted each time.
        var rootPath = FileSystemStorageRoots.SiteRoot(_options.Value, _roots);
        var fullPath = Path.GetFullPath(Path.Combine(rootPath, container, fileName));

        // The separator is appended so that a sibling such as "/data/site2" does not pass as
        // inside "/data/site", and the root itself is rejected.
        if (!fullPath.StartsWith(rootPath + Path.DirectorySeparatorChar, FileSystemStorageRoots.PathComparison))
        {
            throw new ArgumentException("The resolved path escapes the storage root.");
        }

        return fullPath;
    }
}
