using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Infrastructure.Backups;

/// <summary>
/// The single confined folder an admin's backup and restore files live in. It also clears
/// working folders left behind by a run that died mid-way.
/// </summary>
public sealed class LocalBackupStore
{
    /// <summary>Backup archives are identified by this fixed extension.</summary>
    public const string ArchiveExtension = ".pbz";

    /// <summary>
    /// A working folder untouched this long is abandoned and swept by the next operation —
    /// a run that exceeds it is already dead, and sweeping mid-run would take a live archive
    /// with it.
    /// </summary>
    private static readonly TimeSpan WorkspaceMaxAge = TimeSpan.FromHours(24);

    private readonly BackupOptions _options;
    private readonly IHostEnvironment _environment;

    public LocalBackupStore(IOptions<BackupOptions> options, IHostEnvironment environment)
    {
        _environment = environment;
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>Absolute path of the root.</summary>
    public string RootPath => _options.ResolveRoot(_environment.ContentRootPath);

    /// <summary>Folder where a run stages its work.</summary>
    public string WorkPath => _options.ResolveWork(_environment.ContentRootPath);

    /// <summary>
    /// Creates the folder and, on first use, folder-protection files for a web server:
    /// `web.config` and `.htaccess` block direct requests on IIS and Apache, and an
    /// `index.html` blocks directory listing on servers that serve that file by default.
    /// </summary>
    public string EnsureRoot()
    {
        string root = RootPath;
        Directory.CreateDirectory(root);
        WriteFolderGuards(root);
        return root;
    }

    /// <summary>Working folder for one run, under the staging location.</summary>
    public string CreateWorkspace(Guid operationId)
    {
        // The "N" format here must match the one used in PruneWorkspaces and ReleaseWorkspace, or
        // a run's folder would not be recognised as its own.
        string path = Path.Combine(WorkPath, operationId.ToString("N"));
        Directory.CreateDirectory(path);

        // Each run clears the folders left by earlier ones — a backup or restore that died
        // mid-way must not keep occupying the folder (which the admin cannot reach any other
        // way) forever. The run's own folder is spared; crashed runs' folders that are older
        // than a day go too.
        PruneWorkspaces(operationId);
        return path;
    }

    /// <summary>
    /// Removes working folders under the staging location other than <paramref name="keep"/>
    /// that have been idle longer than the maximum run time — everything else still belongs
    /// to a run that may be live.
    /// </summary>
    public void PruneWorkspaces(Guid? keep = null)
    {
        string work = WorkPath;
        if (!Directory.Exists(work)) return;

        // With no keep, keepName is null, no folder name equals it, and only age decides.
        string? keepName = keep?.ToString("N");
        DateTime cutoff = DateTime.UtcNow - WorkspaceMaxAge;

        // Enumeration itself can throw part-way, for example when the staging folder is removed
        // during the loop.
        try
        {
            foreach (string directory in Directory.EnumerateDirectories(work))
            {
                var info = new DirectoryInfo(directory);
                if (string.Equals(info.Name, keepName, StringComparison.OrdinalIgnoreCase)) continue;
                if (info.LastWriteTimeUtc > cutoff) continue;      // in use by a run still alive
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue; // never follow a link
                try { info.Delete(recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Cleanup-only: the locked folder waits for the next operation instead of
                    // turning this one into a failure.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup is best-effort.
        }
    }

    /// <summary>Removes a finished run's working folder so the staging location holds only archives. Cleanup-only.</summary>
    public void ReleaseWorkspace(Guid operationId)
    {
        string path = Path.Combine(WorkPath, operationId.ToString("N"));
        try
        {
            // A folder that is already missing is not an error.
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: an unreachable folder waits for the next run's cleanup instead of
            // turning a finished run into a failure.
        }
    }

    /// <summary>`zenvavel-full-20260711-093000-a1b2c3d4.pbz`.</summary>
    public static string BuildFileName(BackupKind kind, DateTime createdAtUtc, Guid id)
    {
        string when = createdAtUtc.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        string shortId = id.ToString("N", System.Globalization.CultureInfo.InvariantCulture);
        // The "N" form is 32 hex digits with no hyphens. Keeping the last 8 makes names short, so
        // uniqueness also depends on the second-precision timestamp.
        shortId = shortId[^8..];
        return string.Concat("zenvavel-", kind.ToString().ToLowerInvariant(), "-", when, "-", shortId, ArchiveExtension);
    }

    /// <summary>
    /// Resolves a file name from the UI/download route to a full path, refusing anything
    /// that could escape the folder (slashes, `..`, drive colons, control characters).
    /// </summary>
    public Result<string> ResolvePath(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)
            || fileName.Length > 255
            || fileName.Any(character => character == '/' || character == '\\' || character == ':'
                                         || character == '\0' || char.IsControl(character))
            || !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
        {
            return Result.Failure<string>(new Error("backup.bad_name", "نام فایل پشتیبان معتبر نیست."));
        }

        // Only archive names resolve, so the route can never open or delete the guard files kept
        // in the same folder.
        if (!fileName.EndsWith(ArchiveExtension, StringComparison.OrdinalIgnoreCase))
            return Result.Failure<string>(new Error("backup.bad_name", "پسوند فایل پشتیبان معتبر نیست."));

        string root = RootPath;
        string combined = Path.GetFullPath(Path.Combine(root, fileName));
        // The trailing separator keeps a sibling folder from passing the prefix test. With root
        // `D:\bk`, the path `D:\bk2\a.pbz` starts with `D:\bk` but not with `D:\bk\`.
        string normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // Even though the name has no separators the combined path must still be inside the root.
        if (!combined.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            return Result.Failure<string>(new Error("backup.bad_name", "مسیر فایل پشتیبان معتبر نیست."));

        return Result.Success(combined);
    }

    /// <summary>Lists the folder contents by the `.pbz` extension, newest first, skipping links.</summary>
    public IReadOnlyList<LocalBackupFile> List()
    {
        string root = RootPath;
        if (!Directory.Exists(root)) return [];

        return
        [
            .. Directory.EnumerateFiles(root, "*" + ArchiveExtension, SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .Where(info => info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0) // never list links
                .Select(info => new LocalBackupFile(info.Name, info.FullName, info.Length, info.CreationTimeUtc))
                .OrderByDescending(file => file.CreatedAtUtc)
        ];
    }

    public Result<Stream> OpenRead(string? fileName)
    {
        Result<string> resolved = ResolvePath(fileName);
        if (resolved.IsFailure) return Result.Failure<Stream>(resolved.Error);
        if (!File.Exists(resolved.Value))
            return Result.Failure<Stream>(new Error("backup.archive_missing", "فایل پشتیبان پیدا نشد."));

        // The caller owns the stream and must dispose it. FileShare.Read allows parallel
        // downloads, but on Windows a delete fails while a download is open.
        Stream stream = new FileStream(resolved.Value, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
        return Result.Success(stream);
    }

    public Result Delete(string? fileName)
    {
        Result<string> resolved = ResolvePath(fileName);
        if (resolved.IsFailure) return Result.Failure(resolved.Error);

        try
        {
            // A file that is already gone counts as deleted, so repeated deletes succeed.
            if (File.Exists(resolved.Value)) File.Delete(resolved.Value);
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Failure(new Error("backup.delete_failed", "حذف فایل پشتیبان ممکن نشد: " + ex.Message));
        }
    }

    // ----- capacity ----------------------------------------------------
    public long GetFreeDiskBytes()
    {
        try
        {
            string? drive = Path.GetPathRoot(Path.GetFullPath(RootPath));
            // -1 means unknown; CheckFreeSpace treats any negative value as "skip the check".
            return string.IsNullOrWhiteSpace(drive) ? -1 : new DriveInfo(drive).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return -1; // unknown, never block the operation
        }
    }

    /// <summary>Refuses an operation when the free space (plus a safety reserve) does not cover the estimate.</summary>
    public Result CheckFreeSpace(long estimatedBytes)
    {
        long free = GetFreeDiskBytes();
        if (free < 0) return Result.Success(); // unknown drive, skip the check rather than block

        // For example, a 2 GB estimate with a 512 MB reserve requires 2.5 GB free.
        long required = estimatedBytes + _options.MinimumFreeDiskBytes;
        if (free < required)
        {
            return Result.Failure(new Error("backup.disk_space",
                $"فضای دیسک کافی نیست: حدود {FormatSize(required)} لازم است و {FormatSize(free)} آزاد است."));
        }
        return Result.Success();
    }

    /// <summary>
    /// Keeps <paramref name="keep"/> newest archives and deletes the rest, except those
    /// <paramref name="isProtected"/> marks as protected.
    /// </summary>
    public IReadOnlyList<string> ApplyRetention(int keep, Func<string, bool>? isProtected = null)
    {
        // Zero or a negative count deletes nothing rather than everything.
        if (keep <= 0) return [];

        var deleted = new List<string>();
        // List is newest first, so skipping keep leaves only the older archives. Protected ones
        // among them are still kept, so more than keep may remain.
        foreach (LocalBackupFile file in List().Skip(keep))
        {
            if (isProtected?.Invoke(file.FileName) == true) continue;
            // A failed delete is left out of the result and the archive is tried again on the next
            // call.
            if (Delete(file.FileName).IsSuccess) deleted.Add(file.FileName);
        }
        return deleted;
    }

    /// <summary>
    /// Best-effort protection of the backups root so a guess of a direct URL cannot fetch
    /// an archive even when the storage happens to live under a served folder. Each file is
    /// written only when missing, and failures never fail a request.
    /// </summary>
    private static void WriteFolderGuards(string root)
    {
        void TryWrite(string path, string content)
        {
            try
            {
                // A file that already exists is never overwritten, so edits made by an admin
                // survive.
                if (!File.Exists(path)) File.WriteAllText(path, content);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Protection is advisory; storage still works without it.
            }
        }

        TryWrite(
            Path.Combine(root, "web.config"),
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
            "<configuration>\r\n" +
            "  <system.webServer>\r\n" +
            "    <security>\r\n" +
            "      <requestFiltering>\r\n" +
            "        <hiddenSegments><add segment=\".\" /></hiddenSegments>\r\n" +
            "      </requestFiltering>\r\n" +
            "    </security>\r\n" +
            "    <handlers accessPolicy=\"None\" />\r\n" +
            "  </system.webServer>\r\n" +
            "</configuration>");

        TryWrite(Path.Combine(root, ".htaccess"), "Require all denied\n");
        // The file is empty on purpose; its existence is what stops a listing.
        TryWrite(Path.Combine(root, "index.html"), string.Empty);
    }

    private static string FormatSize(long bytes)
    {
        // For example, 1,610,612,736 bytes prints as 1.5 in gigabytes, with one decimal at most.
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.#} گیگابایت";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):0.#} مگابایت";
        if (bytes >= 1024L) return $"{bytes / 1024.0:0.#} کیلوبایت";
        return $"{bytes} بایت";
    }
}
