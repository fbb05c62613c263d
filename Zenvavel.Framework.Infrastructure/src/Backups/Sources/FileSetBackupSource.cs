using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using System.Globalization;

namespace Zenvavel.Framework.Infrastructure.Backups.Sources;

/// <summary>
/// One tree of files that belongs under a named root of the archive.
/// </summary>
/// <param name="Name">The archive root for these files.</param>
/// <param name="Root">Physical directory on the server.</param>
/// <param name="ExcludedDirectories">Relative directory names to skip.</param>
/// <param name="ExcludedNamePatterns">File-name wildcard patterns to skip.</param>
public sealed record BackupRootSet(string Name, string Root, IReadOnlyList<string>? ExcludedDirectories = null, IReadOnlyList<string>? ExcludedNamePatterns = null)
{
    /// <summary>Builds a scan definition for this root.</summary>
    public BackupFileSetOptions ToScanOptions() =>
        new()
        {
            Root = Root,
            ExcludedDirectories = ExcludedDirectories ?? Array.Empty<string>(),
            ExcludedNamePatterns = ExcludedNamePatterns ?? Array.Empty<string>()
        };
}

/// <summary>
/// Base for the three sources that are plain trees of files: one directory
/// captured into one archive root and restored back into it. The media store,
/// the extensions folder, and configuration are all this shape and differ only
/// in where their roots live.
///
/// Restore writes the archive back over the destination, which preserves what
/// was already there and adds what the archive carries. Removing files the
/// archive does <i>not</i> carry is reserved for a deliberate Replace mode,
/// because for media and extensions it would delete uploads made since the
/// backup.
/// </summary>
public abstract class FileSetBackupSource : IBackupSource
{
    /// <inheritdoc/>
    public abstract BackupSourceDescriptor Descriptor { get; }

    /// <summary>The directories to capture.</summary>
    protected abstract IReadOnlyList<BackupRootSet> GetRoots();

    /// <summary>Message shown when none of the roots exist.</summary>
    protected virtual string UnavailableMessage => "مسیر این بخش روی سرور پیدا نشد.";

    /// <summary>
    /// Whether restore writes back into the live tree. A source whose files
    /// may only be restored by the installer returns <see langword="false"/>.
    /// </summary>
    protected virtual bool SupportsInPlaceRestore => true;

    /// <summary>Message shown when restore is requested for an unsupported source.</summary>
    protected virtual string RestoreUnsupportedMessage => "این بخش فقط از طریق نصب‌کننده بازیابی می‌شود.";

    /// <inheritdoc/>
    public virtual Task<Result> CheckAvailabilityAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<BackupRootSet> roots = GetRoots();
        // Having no roots at all is reported the same way as having no root present on disk.
        if (roots.Count == 0)
        {
            return Task.FromResult(Result.Failure(new Error("backup.source_unavailable", UnavailableMessage)));
        }

        // Any root present is enough: extensions may ship without plugins or
        // without themes, and demanding both would make a fresh, empty folder
        // block the whole selection.
        bool anyPresent = roots.Any(set => Directory.Exists(set.Root));
        return Task.FromResult(anyPresent
            ? Result.Success()
            : Result.Failure(new Error("backup.source_unavailable", UnavailableMessage)));
    }

    /// <inheritdoc/>
    public Task<BackupSourceEstimate> EstimateAsync(IReadOnlyDictionary<string, string>? options, CancellationToken cancellationToken)
    {
        long files = 0;
        long bytes = 0;
        foreach (BackupRootSet set in GetRoots())
        {
            // Uses the same scan options as capture, so excluded names count the same way in both.
            var (count, size) = BackupFileSetScanner.Measure(set.ToScanOptions(), cancellationToken);
            files += count;
            bytes += size;
        }

        // For example, 1,536 bytes shows as "1.5" kilobytes and 1,073,741,824 bytes as "1"
        // gigabyte.
        return Task.FromResult(new BackupSourceEstimate(files, bytes, $"{files:N0} فایل، حدود {FormatSize(bytes)}"));
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<BackupSelectableItem>> GetSelectableItemsAsync(CancellationToken cancellationToken) =>
        // A file source has no sub-parts worth selecting: it is on or off.
        Task.FromResult<IReadOnlyList<BackupSelectableItem>>(Array.Empty<BackupSelectableItem>());

    /// <inheritdoc/>
    public virtual async Task<Result> CaptureAsync(IBackupWriteContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        IReadOnlyList<BackupRootSet> roots = GetRoots();
        if (roots.Count == 0)
        {
            return Result.Failure(new Error("backup.source_unavailable", UnavailableMessage));
        }

        long files = 0;
        long bytes = 0;
        var captured = new List<string>();
        foreach (BackupRootSet set in roots)
        {
            // A missing root is neither captured nor listed in the "roots" metadata.
            if (!Directory.Exists(set.Root))
            {
                continue;
            }
            captured.Add(set.Name);

            foreach (BackupFileEntry entry in BackupFileSetScanner.Enumerate(set.ToScanOptions(), cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // An empty root name puts files at the top of the archive. Restore takes that
                // layout only through its single-root branch.
                string archivePath = set.Name.Length == 0 ? entry.RelativePath : $"{set.Name}/{entry.RelativePath}";
                // Paths that fail normalization are logged and skipped, and they are not counted.
                if (!BackupPaths.TryNormalize(archivePath, out string normalized, out _))
                {
                    context.Progress.Log($"فایل با مسیر نامعتبر نادیده گرفته شد: {entry.RelativePath}");
                    continue;
                }

                try
                {
                    await context.AddFileAsync(normalized, entry.FullPath, cancellationToken).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    // A file that cannot be read (in use, or a folder name too
                    // long for Windows) is missing from the backup but must not
                    // sink it. Say so in the log.
                    context.Progress.Log($"فایل خوانده نشد و در بسته نیست: {entry.RelativePath} ({ex.Message})");
                    continue;
                }
                catch (UnauthorizedAccessException ex)
                {
                    context.Progress.Log($"فایل خوانده نشد و در بسته نیست: {entry.RelativePath} ({ex.Message})");
                    continue;
                }

                // Counts only files actually added, so the item count and byte total exclude
                // skipped files.
                files++;
                bytes += entry.Length;
                // Reports progress every 256 files (256, 512, …), because the low eight bits are
                // zero only on multiples of 256.
                if ((files & 0xFF) == 0)
                {
                    context.Progress.ReportItem(files, 0, Descriptor.Title);
                }
            }
        }

        context.SetItemCount(files);
        context.SetMetadata("roots", string.Join(',', captured));
        // Invariant culture keeps the number free of locale digits and separators.
        context.SetMetadata("bytes", bytes.ToString(CultureInfo.InvariantCulture));
        return Result.Success();
    }

    /// <inheritdoc/>
    public virtual async Task<Result> RestoreAsync(IBackupReadContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Checked before any entry is read, so an unsupported source writes nothing.
        if (!SupportsInPlaceRestore)
        {
            return Result.Failure(new Error("backup.restore_unsupported", RestoreUnsupportedMessage));
        }

        // Root names must be unique ignoring case, or ToDictionary throws before anything is
        // restored.
        Dictionary<string, BackupRootSet> roots = GetRoots().ToDictionary(set => set.Name, StringComparer.OrdinalIgnoreCase);
        if (roots.Count == 0)
        {
            return Result.Failure(new Error("backup.source_unavailable", UnavailableMessage));
        }

        // A missing option or any value other than "replace" (in any case) keeps the
        // overwrite-and-keep behaviour.
        bool replace = string.Equals(context.Options.GetValueOrDefault("restoreMode"), "replace", StringComparison.OrdinalIgnoreCase);

        // What arrived, per root, so Replace can take off what the archive
        // does not carry.
        var written = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        long restored = 0;

        // A source with a single directory is captured as-is, so its archive
        // root carries every file directly. Take those whole, instead of
        // expecting a first folder-name segment to choose a root.
        BackupRootSet? singleRoot = roots.Count == 1 && roots.ContainsKey(string.Empty) ? roots[string.Empty] : null;

        foreach (string entryName in context.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            BackupRootSet? set;
            string relative;
            if (singleRoot is not null)
            {
                set = singleRoot;
                relative = entryName;
            }
            else
            {
                int slash = entryName.IndexOf('/', StringComparison.Ordinal);
                // No slash (-1) or a leading slash (0) leaves no root name, so the entry is
                // skipped without a log line.
                if (slash <= 0)
                {
                    continue;
                }
                string rootName = entryName[..slash];
                // For example, "plugins/Blog/a.dll" gives root "plugins" and relative path
                // "Blog/a.dll".
                relative = entryName[(slash + 1)..];
                if (!roots.TryGetValue(rootName, out BackupRootSet? found))
                {
                    context.Progress.Log($"بخشی از بسته روی این سایت مقصدی ندارد و رد شد: {rootName}");
                    continue;
                }
                set = found;
            }

            // The path comes out of an uploaded archive, so it is bounded to
            // its root.
            string destination = BackupPaths.ResolveInside(set.Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            await using (Stream source = await context.OpenReadAsync(entryName, cancellationToken).ConfigureAwait(false))
            await using (var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
            {
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            }

            if (!written.TryGetValue(set.Name, out HashSet<string>? names))
            {
                names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                written[set.Name] = names;
            }
            // Names are stored with forward slashes and compared ignoring case when Replace
            // decides what to keep.
            names.Add(relative.Replace('\\', '/'));

            restored++;
            if ((restored & 0xFF) == 0)
            {
                // The total is every archive entry, including skipped ones, so the count may stop
                // short of it.
                context.Progress.ReportItem(restored, context.Entries.Count, Descriptor.Title);
            }
        }

        // Removal waits until every entry is written, so nothing this restore wrote can be
        // deleted.
        if (replace)
        {
            RemoveExtraneous(roots, written, context);
        }

        context.Progress.Log($"{restored:N0} فایل در بخش «{Descriptor.Title}» بازیابی شد.");
        return Result.Success();
    }

    /// <summary>
    /// Deletes files under each restored root that the archive did not carry.
    /// Only runs for Replace. Package seal files are always spared.
    /// </summary>
    private static void RemoveExtraneous(Dictionary<string, BackupRootSet> roots, Dictionary<string, HashSet<string>> written, IBackupReadContext context)
    {
        // Only roots that received at least one file are swept. A root the archive has no entries
        // for is left untouched, even in Replace.
        foreach ((string name, HashSet<string> kept) in written)
        {
            if (!roots.TryGetValue(name, out BackupRootSet? set) || !Directory.Exists(set.Root))
            {
                continue;
            }

            // Uses CancellationToken.None, so once removal starts the request's cancellation no
            // longer stops it.
            foreach (BackupFileEntry entry in BackupFileSetScanner.Enumerate(set.ToScanOptions(), CancellationToken.None))
            {
                // Seal files are kept even when the archive does not carry them.
                if (kept.Contains(entry.RelativePath) || Core.Extensions.ModulePackageSeal.IsSealFile(entry.RelativePath))
                {
                    continue;
                }

                try
                {
                    // Only files are deleted. Directories emptied this way stay behind, and one
                    // failed delete is logged without stopping the rest.
                    File.Delete(entry.FullPath);
                }
                catch (IOException ex)
                {
                    context.Progress.Log($"فایل اضافی حذف نشد: {entry.RelativePath} ({ex.Message})");
                }
                catch (UnauthorizedAccessException ex)
                {
                    context.Progress.Log($"فایل اضافی حذف نشد: {entry.RelativePath} ({ex.Message})");
                }
            }
        }
    }

    /// <summary>Formats a byte count for display.</summary>
    private protected static string FormatSize(long bytes) =>
        bytes >= 1024L * 1024 * 1024
            ? $"{bytes / (1024.0 * 1024 * 1024):0.#} گیگابایت"
            : bytes >= 1024L * 1024
                ? $"{bytes / (1024.0 * 1024):0.#} مگابایت"
                : bytes >= 1024L
                    ? $"{bytes / 1024.0:0.#} کیلوبایت"
                    : $"{bytes} بایت";
}
