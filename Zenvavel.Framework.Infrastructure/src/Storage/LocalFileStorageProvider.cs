/*
 * Stores files as plain disk files beneath a site storage root, with an optional sub-folder read
 * from the per-provider settings. Every key-based operation first goes through TryResolvePath,
 * which builds the root via ResolveRoot. It rejects keys that are blank, rooted or that resolve
 * outside that root, and reports them as InvalidKey rather than throwing. Disk errors
 * (IOException, UnauthorizedAccessException) are caught and returned as Transport failures
 * carrying the exception message. No state is kept between calls, so each call reads the options
 * and settings afresh.
 */
using System.IO;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Storage;

namespace Zenvavel.Framework.Infrastructure.Storage;

/// <summary>
/// The built-in provider: files live on the server disk, under App_Data — never under wwwroot,
/// so nothing can be linked to directly.
/// </summary>
internal sealed class LocalFileStorageProvider(IOptions<FileSystemStorageOptions> options, IStorageRootResolver roots) : IStorageProvider
{
    public const string ProviderId = "local";

    /// <summary>
    /// Shared by the descriptor's only field and ResolveRoot, so the value entered under that field
    /// is the sub-folder read back when building the root.
    /// </summary>
    private const string SubFolderKey = "subFolder";

    private readonly IOptions<FileSystemStorageOptions> _options = options;
    private readonly IStorageRootResolver _roots = roots;

    /// <summary>
    /// SupportsDirectDownload is false here, consistent with GetDownloadTicketAsync always
    /// returning the Stream ticket.
    /// </summary>
    public StorageProviderDescriptor Descriptor { get; } = new()
    {
        Id = ProviderId,
        Title = "دیسک سرور",
        Description = "فایل‌ها روی همان سروری که سایت اجرا می‌شود، در پوشهٔ App_Data و بیرون از wwwroot.",
        Icon = "bi-hdd",
        Order = 10,
        SupportsDirectDownload = false,

        Fields = [new StorageField
        {
            Key = SubFolderKey,
            Label = "زیرپوشه",
            Placeholder = "files",
            Help = "زیر پوشهٔ ذخیره‌سازی سایت ساخته می‌شود. خالی بگذارید تا در ریشه بنشیند.",
        }],
    };

    public Task<Result> TestAsync(StorageProviderSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        try
        {
            // A sub-folder that escapes the site root throws InvalidOperationException here, which
            // the filter below reports as a Transport failure rather than InvalidKey.
            var root = ResolveRoot(settings);
            Directory.CreateDirectory(root);

            // Probe a write, not just CreateDirectory — the directory may exist but be read-only.
            var probe = Path.Combine(root, $".zenvavel-write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "zenvavel");
            File.Delete(probe);

            return Task.FromResult(Result.Success());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return Task.FromResult(Result.Failure(StorageErrors.Transport(ex.Message)));
        }
    }

    public async Task<Result<string>> SaveAsync(StorageProviderSettings settings, string key, Stream content, string? contentType, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(content);

        // The key is validated before any disk access, so a rejected key never creates
        // directories.
        if (!TryResolvePath(settings, key, out var fullPath))
            return Result.Failure<string>(StorageErrors.InvalidKey);

        try
        {
            // Keys may contain separators (for example "docs/a.pdf"), so intermediate folders are
            // created on demand; GetDirectoryName is non-null because fullPath always lies
            // strictly below the root.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

            // FileMode.Create truncates an existing file, so saving to an existing key overwrites
            // it; FileShare.None keeps other readers and writers out during the copy.
            var target = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            await using (target.ConfigureAwait(false))
            {
                await content.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            }

            // The logical key is returned, not the disk path, so callers keep storing the key.
            return Result.Success(key);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Failure<string>(StorageErrors.Transport(ex.Message));
        }
    }

    public Task<Result<Stream>> OpenReadAsync(StorageProviderSettings settings, string key, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (!TryResolvePath(settings, key, out var fullPath))
            return Task.FromResult(Result.Failure<Stream>(StorageErrors.InvalidKey));

        // If the file vanishes between this check and the open, the FileNotFoundException is an
        // IOException and is reported as Transport instead of NotFound.
        if (!File.Exists(fullPath))
            return Task.FromResult(Result.Failure<Stream>(StorageErrors.NotFound));

        try
        {
            // The opened stream is handed to the caller, who must dispose it; FileShare.Read
            // allows other readers to open the same file at the same time.
            Stream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            return Task.FromResult(Result.Success(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(Result.Failure<Stream>(StorageErrors.Transport(ex.Message)));
        }
    }

    public Task<Result<bool>> ExistsAsync(StorageProviderSettings settings, string key, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // An invalid key is a failure, whereas a valid key with no file on disk is a success
        // carrying false.
        return Task.FromResult(TryResolvePath(settings, key, out var fullPath)
            ? Result.Success(File.Exists(fullPath))
            : Result.Failure<bool>(StorageErrors.InvalidKey));
    }

    public Task<Result> DeleteAsync(StorageProviderSettings settings, string key, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (!TryResolvePath(settings, key, out var fullPath))
            return Task.FromResult(Result.Failure(StorageErrors.InvalidKey));

        try
        {
            // A key with no file still returns Success, so repeated deletes of the same key all
            // succeed.
            if (File.Exists(fullPath))
                File.Delete(fullPath);

            return Task.FromResult(Result.Success());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(Result.Failure(StorageErrors.Transport(ex.Message)));
        }
    }

    /// <summary>
    /// Key, file name and lifetime are ignored; the result is always the Stream ticket.
    /// </summary>
    public Task<Result<FileDownloadTicket>> GetDownloadTicketAsync(StorageProviderSettings settings, string key, string? downloadFileName, TimeSpan lifetime, CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Success(FileDownloadTicket.Stream));

    /// <summary>Site root + the optional sub-folder. The final path is still confined below the
    /// resulting root when a key is resolved.</summary>
    private string ResolveRoot(StorageProviderSettings settings)
    {
        var siteRoot = FileSystemStorageRoots.SiteRoot(_options.Value, _roots);

        var subFolder = settings.Text(SubFolderKey);

        if (string.IsNullOrEmpty(subFolder))
            return siteRoot;

        // Example: site root "/data/site" with sub-folder "files" gives "/data/site/files";
        // sub-folder "../other" gives "/data/other", which the check below rejects.
        var full = Path.GetFullPath(Path.Combine(siteRoot, subFolder));
        var baseRoot = Path.GetFullPath(siteRoot).TrimEnd(Path.DirectorySeparatorChar);

        // A path equal to the base root (sub-folder ".") is accepted; otherwise it must start with
        // the base root plus a separator, so "/data/site2" does not pass as lying under
        // "/data/site".
        if (!full.TrimEnd(Path.DirectorySeparatorChar).Equals(baseRoot, FileSystemStorageRoots.PathComparison)
            && !full.StartsWith(baseRoot + Path.DirectorySeparatorChar, FileSystemStorageRoots.PathComparison))
            throw new InvalidOperationException("The sub-folder must stay inside the site storage folder.");

        return full;
    }

    /// <summary>Resolve a logical key to a path and confine it under the root — no traversal.</summary>
    private bool TryResolvePath(StorageProviderSettings settings, string key, out string fullPath)
    {
        fullPath = string.Empty;

        // Rooted keys such as "/etc/x" are refused because Path.Combine would discard the root and
        // return the key as is.
        if (string.IsNullOrWhiteSpace(key) || Path.IsPathRooted(key))
            return false;

        string root;
        try
        {
            root = ResolveRoot(settings);
        }
        catch (InvalidOperationException)
        {
            // When the configured sub-folder escapes the site root, every key is treated as
            // invalid.
            return false;
        }

        // Example: root "/data/site/files" and key "a/../../x" collapse to "/data/site/x", which
        // fails the prefix check below.
        var candidate = Path.GetFullPath(Path.Combine(root, key));

        // GetFullPath collapses `..`; the separator guards against a sibling folder that merely
        // shares the prefix (root `…\Files` vs `…\Files2`).
        if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, FileSystemStorageRoots.PathComparison))
            return false;

        fullPath = candidate;
        return true;
    }
}
