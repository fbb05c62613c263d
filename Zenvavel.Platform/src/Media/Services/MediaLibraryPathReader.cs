using elFinder.NetCore;
using elFinder.NetCore.Drivers.FileSystem;

namespace Zenvavel.Platform.Features.Media.Services;

/// <summary>
/// Reads elFinder's answer about one hash: whether it addresses a file or a folder, and its full
/// path on disk.
/// </summary>
public sealed class MediaLibraryPathReader
{
    private readonly FileSystemDriver driver;

    public MediaLibraryPathReader(FileSystemDriver driver)
    {
        this.driver = driver;
    }

    /// <summary>
    /// What a hash addresses, or nothing when the driver cannot parse it. A path the driver
    /// rejects is the same answer as no path at all.
    /// </summary>
    public async Task<MediaLibraryEntry?> ResolveAsync(string hash)
    {
        if (string.IsNullOrEmpty(hash))
        {
            return null;
        }

        FullPath full;
        try
        {
            // The driver may throw on a malformed hash or a path outside its roots; either case
            // becomes null.
            full = await driver.ParsePathAsync(hash).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed through so it is not mistaken for an unparsable hash.
            throw;
        }
        catch (Exception)
        {
            return null;
        }

        return full.IsDirectory
            ? new MediaLibraryEntry(full.Directory.FullName, true)
            : new MediaLibraryEntry(full.File.FullName, false);
    }
}

/// <summary>One entry elFinder resolved a hash to: a file or a folder, under its full path.</summary>
public sealed record MediaLibraryEntry(string FullName, bool IsDirectory);
