/*
 * Keeps each site's media directory on disk and its MediaFolder and MediaFile rows in agreement.
 * The public methods list volumes from the layout, turn each into a LibraryRoot (the owner site id
 * plus the full path of its "media" directory), and do all per-root work while holding the Gate
 * from MediaLibraryState. The first pass over a root rewrites stored names into a folder-based
 * layout and then reconciles it. Later ReconcileAsync calls only reconcile. Reconciliation
 * quarantines disallowed or uninspectable files and adds folder rows for directories. It matches
 * files to rows by storage name, or by size and hash for moved files, then adds, refreshes or
 * removes rows and saves under the owning site's write scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Infrastructure.Data;
using Zenvavel.Framework.Infrastructure.Storage;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Media.Domain;
using System.Security.Cryptography;

namespace Zenvavel.Platform.Features.Media.Services;

/// <summary>Reconciles configured storage roots into per-site media records and folders.</summary>
public sealed partial class MediaLibrarySynchronizer
{
    /// <summary>
    /// Compared case-insensitively, so "PHOTO.JPG" is allowed; any other extension found under a
    /// root is moved to quarantine during reconciliation.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".pdf", ".mp4" };

    private readonly PlatformDbContext _dbContext;
    private readonly MediaService _media;
    private readonly IOptions<FileSystemStorageOptions> _storageOptions;
    private readonly IStorageRootResolver _storageRoots;
    private readonly IOptions<MediaOptions> _mediaOptions;
    /// <summary>
    /// Supplies the Gate that every migration and reconciliation pass in this class holds, and the
    /// set of root paths that have finished initialization.
    /// </summary>
    private readonly MediaLibraryState _state;
    /// <summary>
    /// Supplies the volume list and an optional per-site storage root; RootPathOf falls back to the
    /// configured site root when the layout returns null.
    /// </summary>
    private readonly IMediaLibraryLayout _layout;
    private readonly ISiteQueryScope _siteQueryScope;

    public MediaLibrarySynchronizer(
        PlatformDbContext dbContext,
        MediaService media,
        IOptions<FileSystemStorageOptions> storageOptions,
        IStorageRootResolver storageRoots,
        IOptions<MediaOptions> mediaOptions,
        MediaLibraryState state,
        IMediaLibraryLayout layout,
        ISiteQueryScope siteQueryScope)
    {
        _dbContext = dbContext;
        _media = media;
        _storageOptions = storageOptions;
        _storageRoots = storageRoots;
        _mediaOptions = mediaOptions;
        _state = state;
        _layout = layout;
        _siteQueryScope = siteQueryScope;
    }

    /// <summary>Path of the current site's configured media root.</summary>
    public string RootPath => RootPathOf(SiteDataScope.CurrentSiteId(_dbContext));

    /// <summary>The media root for one owning site.</summary>
    public string RootPathOf(int ownerSiteId) => Path.GetFullPath(Path.Combine(
        _layout.StorageRootOf(ownerSiteId) ?? FileSystemStorageRoots.SiteRoot(_storageOptions.Value, _storageRoots),
        "media"));

    /// <summary>Brings every site's configured volume into agreement with its media records.</summary>
    public async Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        // The private overload takes the gate itself for each root, so this loop runs without
        // holding it.
        foreach (MediaLibraryVolume volume in await _layout.GetVolumesAsync(cancellationToken).ConfigureAwait(false))
            await EnsureInitializedAsync(Library(volume), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reconciles every configured volume with its media records.</summary>
    public async Task ReconcileAsync(CancellationToken cancellationToken = default)
    {
        // Runs before the gate is taken here because initialization acquires the same gate, so it
        // cannot be nested inside the block below.
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await _state.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The volumes are fetched again, so a root initialized just above is reconciled a
            // second time here.
            foreach (MediaLibraryVolume volume in await _layout.GetVolumesAsync(cancellationToken).ConfigureAwait(false))
                await ReconcileCoreAsync(Library(volume), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _state.Gate.Release();
        }
    }

    /// <summary>
    /// Double-checked: a cheap locked lookup first, then a recheck after acquiring the gate, so
    /// concurrent callers migrate a root only once. The root is marked only after migration and
    /// reconciliation both succeed, so an exception leaves it unmarked and the next call retries
    /// the whole sequence.
    /// </summary>
    private async Task EnsureInitializedAsync(LibraryRoot library, CancellationToken cancellationToken)
    {
        if (IsInitialized(library))
            return;
        await _state.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (IsInitialized(library))
                return;
            // The root must exist before migration enumerates it, because Directory.EnumerateFiles
            // throws on a missing directory.
            Directory.CreateDirectory(library.Root);
            await MigrateLegacyStorageNamesAsync(library, cancellationToken).ConfigureAwait(false);
            await ReconcileCoreAsync(library, cancellationToken).ConfigureAwait(false);
            // Locked because IsInitialized reads the set without holding the gate.
            lock (_state.InitializedRoots)
                _state.InitializedRoots.Add(library.Root);
        }
        finally
        {
            _state.Gate.Release();
        }
    }

    private bool IsInitialized(LibraryRoot library)
    {
        lock (_state.InitializedRoots)
            return _state.InitializedRoots.Contains(library.Root);
    }

    /// <summary>
    /// The root path comes from RootPathOf, so volumes whose owners resolve to the same path share
    /// one entry in the initialized set.
    /// </summary>
    private LibraryRoot Library(MediaLibraryVolume volume) => new(volume.OwnerSiteId, RootPathOf(volume.OwnerSiteId));

    /// <summary>
    /// Scope for writing one library's site-owned rows under its owning site.
    /// Returns <c>null</c> when nothing needs overriding.
    /// </summary>
    private IDisposable WritingFor(LibraryRoot library) =>
        library.OwnerSiteId != SiteDataScope.CurrentSiteId(_dbContext) ? _siteQueryScope.WriteTo(library.OwnerSiteId) : null;

    /// <summary>
    /// Rewrites stored names into the folder layout of the owning site root.
    /// Files are copied to their new location first; the stale file is removed only after the records
    /// are saved and the copy exists.
    /// </summary>
    private async Task MigrateLegacyStorageNamesAsync(LibraryRoot library, CancellationToken cancellationToken)
    {
        // Ordered by creation time, so among folders that sanitize to the same path the earliest
        // one resolved keeps the plain name and later ones get numbered suffixes.
        List<MediaFolder> folders = await Owned<MediaFolder>(library, Array.Empty<string>())
            .OrderBy(folder => folder.CreatedOnUtc)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var byId = folders.ToDictionary(folder => folder.Id);
        var resolvedPaths = new Dictionary<Guid, string>();
        var siblingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Folders with a valid stored path keep it and reserve it in siblingPaths. Only folders
        // without one get a path built from their chain of names.
        foreach (MediaFolder folder in folders)
        {
            string path = MediaService.NormalizeStorageName(folder.StoragePath);
            if (path is not null)
            {
                resolvedPaths[folder.Id] = path;
                siblingPaths.Add(path);
            }
        }
        // Each top-level call starts a fresh chain, which ResolveFolder uses only to detect parent
        // cycles.
        foreach (MediaFolder folder in folders)
            ResolveFolder(folder, new HashSet<Guid>());

        List<MediaFile> rows = await Owned<MediaFile>(library, Array.Empty<string>())
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var cleanup = new List<(string Old, string New)>();
        // Seeded with every relative path currently on disk, so a migrated file is never given a
        // target that another file already occupies.
        HashSet<string> reserved = new(
            Directory.EnumerateFiles(library.Root, "*", SearchOption.AllDirectories).Select(path => ToRelativePath(library.Root, path)),
            StringComparer.OrdinalIgnoreCase);
        foreach (MediaFile row in rows)
        {
            // A row with no folder, or a folder not in this library, lands at the root. For
            // example, folder path "Photos" and FileName "Beach Day.JPG" give "Photos/Beach
            // Day.jpg", because SafeFileName lowercases the extension.
            string folderPath = row.FolderId is Guid id && resolvedPaths.TryGetValue(id, out string resolved)
                ? resolved : string.Empty;
            string desired = CombineRelative(folderPath, SafeFileName(row.FileName));
            // One invalid stored name aborts migration for the whole root before anything is
            // saved, leaving the root uninitialized.
            string legacy = MediaService.NormalizeStorageName(row.StorageName)
                ?? throw new InvalidOperationException($"Media row {row.Id} has an invalid storage path.");
            string legacyFull = ToFullPath(library.Root, legacy);
            string desiredFull = ToFullPath(library.Root, desired);
            // A file moves only when its name differs and the old file exists. Otherwise the row
            // keeps its normalized name, which is reserved so later rows cannot claim it.
            if (!string.Equals(legacy, desired, StringComparison.OrdinalIgnoreCase) && File.Exists(legacyFull))
            {
                // If the target is taken, the row id is appended: "Photos/a.jpg" becomes
                // "Photos/a-" plus 32 hex digits plus ".jpg".
                desired = MakeUniquePath(desired, reserved, row.Id);
                desiredFull = ToFullPath(library.Root, desired);
                Directory.CreateDirectory(Path.GetDirectoryName(desiredFull));
                // The file is copied rather than moved, and an existing file at the target is
                // kept; File.Copy without overwrite would throw on it.
                if (!File.Exists(desiredFull))
                    File.Copy(legacyFull, desiredFull);
                row.StorageName = desired;
                cleanup.Add((legacyFull, desiredFull));
            }
            else
            {
                row.StorageName = legacy;
                reserved.Add(legacy);
            }

            // Size, write time and a missing hash are taken from whichever file the row now points
            // at, so the following reconcile sees it as unchanged and skips rehashing.
            string fullPath = ToFullPath(library.Root, row.StorageName);
            if (File.Exists(fullPath))
            {
                var info = new FileInfo(fullPath);
                row.SizeBytes = info.Length;
                row.StorageModifiedOnUtc = info.LastWriteTimeUtc;
                if (string.IsNullOrEmpty(row.ContentHash))
                    row.ContentHash = await ComputeHashAsync(fullPath, cancellationToken).ConfigureAwait(false);
            }
        }
        // WritingFor returns null when the owner is the current site; a using over null simply
        // skips disposal.
        using (WritingFor(library))
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Old files are deleted only after the save succeeds and both copies exist, so any earlier
        // failure leaves the original in place.
        foreach ((string old, string current) in cleanup)
            if (File.Exists(current) && File.Exists(old))
                File.Delete(old);

        // Resolves parents first by recursion and memoizes results in resolvedPaths. A parent id
        // not among this library's folders is treated as the root.
        string ResolveFolder(MediaFolder folder, HashSet<Guid> chain)
        {
            if (resolvedPaths.TryGetValue(folder.Id, out string resolved))
                return resolved;
            if (!chain.Add(folder.Id))
                throw new InvalidOperationException("A cycle exists in media folders.");
            string parent = folder.ParentId is Guid parentId && byId.TryGetValue(parentId, out MediaFolder parentFolder)
                ? ResolveFolder(parentFolder, chain) : string.Empty;
            chain.Remove(folder.Id);
            string segment = SafeSegment(folder.Name, "folder");
            string path = CombineRelative(parent, segment);
            // Collisions get numeric suffixes: two root folders named "Docs" become "Docs" and
            // "Docs-1".
            int suffix = 1;
            while (!siblingPaths.Add(path))
                path = CombineRelative(parent, $"{segment}-{suffix++}");
            resolvedPaths[folder.Id] = path;
            // The path is written back to the tracked entity so the save below persists it, and
            // the directory is created even if it holds no files.
            folder.StoragePath = path;
            Directory.CreateDirectory(ToFullPath(library.Root, path));
            return path;
        }
    }

    /// <summary>Imports/processes missing, changed, renamed, and deleted physical files for one root.</summary>
    private async Task ReconcileCoreAsync(LibraryRoot library, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(library.Root);
        // Paths with any segment starting with a dot, such as ".thumbs/x.jpg", are skipped. Taking
        // one more than the limit detects overflow without walking the whole tree. With a limit of
        // 1000, taking 1001 paths throws before any file is moved.
        List<string> allFiles = Directory.EnumerateFiles(library.Root, "*", SearchOption.AllDirectories)
            .Where(path => !IsInternalPath(library.Root, path))
            .Take(_mediaOptions.Value.MaxLibraryFiles + 1)
            .ToList();
        if (allFiles.Count > _mediaOptions.Value.MaxLibraryFiles)
            throw new InvalidOperationException("Media library exceeds the configured file-count limit.");
        // Quarantine moves these files out of the root, so they are never considered again.
        foreach (string path in allFiles.Where(path => !AllowedExtensions.Contains(Path.GetExtension(path))))
            await QuarantineAsync(library.Root, path, cancellationToken).ConfigureAwait(false);

        // The File.Exists recheck drops files that vanished after enumeration.
        List<string> files = allFiles.Where(path => AllowedExtensions.Contains(Path.GetExtension(path)) && File.Exists(path)).ToList();
        // Folders come only from file locations, so empty directories get no rows. Ancestors are
        // added, so "a/b/c.jpg" yields "a" and "a/b". Sorting by depth handles each parent before
        // its children, so a parent's id is already known.
        var folderPaths = files.Select(Path.GetDirectoryName)
            .Where(path => path is not null && !string.Equals(path, library.Root, StringComparison.OrdinalIgnoreCase))
            .SelectMany(path => SelfAndAncestors(ToRelativePath(library.Root, path)))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path.Count(ch => ch == '/')).ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        List<MediaFolder> folders = await Owned<MediaFolder>(library, Array.Empty<string>())
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var foldersByPath = folders.Where(folder => !string.IsNullOrEmpty(folder.StoragePath))
            .ToDictionary(folder => folder.StoragePath!, StringComparer.OrdinalIgnoreCase);
        foreach (string relativePath in folderPaths!)
        {
            if (foldersByPath.ContainsKey(relativePath))
                continue;
            Guid? parentId = GetParentPath(relativePath) is string parentPath && foldersByPath.TryGetValue(parentPath, out MediaFolder parentFolder)
                ? parentFolder.Id : null;
            string name = Path.GetFileName(relativePath!.Replace('/', Path.DirectorySeparatorChar));
            // A folder row without a matching path is reused when its parent and name match, and
            // it receives the path. Rows whose paths no longer appear on disk are left as they
            // are.
            MediaFolder folder = folders.FirstOrDefault(candidate =>
                candidate.ParentId == parentId && string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
            if (folder is null)
            {
                folder = new MediaFolder { Name = name, ParentId = parentId, StoragePath = relativePath };
                _dbContext.Add(folder);
                folders.Add(folder);
            }
            else
                folder.StoragePath = relativePath;
            foldersByPath[relativePath] = folder;
        }

        List<MediaFile> rows = await Owned<MediaFile>(library, new[] { "SoftDelete" })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Keyed by StorageName case-insensitively; ToDictionary throws if two rows share a name
        // differing only in case.
        var rowsByName = rows.ToDictionary(row => row.StorageName, StringComparer.OrdinalIgnoreCase);
        HashSet<string> physicalPathSet = files.Select(path => ToRelativePath(library.Root, path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Rows whose stored path is absent on disk are the candidates for rename and move matching
        // below.
        List<MediaFile> missing = rows.Where(row => !physicalPathSet.Contains(row.StorageName)).ToList();
        var matchedIds = new HashSet<Guid>();
        foreach (string path in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string relativePath = ToRelativePath(library.Root, path);
            var info = new FileInfo(path);
            string parentPath = GetParentPath(relativePath);
            Guid? folderId = parentPath is not null && foldersByPath.TryGetValue(parentPath, out MediaFolder folder) ? folder.Id : null;
            rowsByName.TryGetValue(relativePath, out MediaFile row);
            // A write-time drift of up to one second counts as unchanged. For example, a stored
            // time of 10:00:00.4 against a file time of 10:00:01.2 differs by 0.8 s, so the file
            // is not re-inspected.
            bool changed = row is null || row.SizeBytes != info.Length ||
                row.StorageModifiedOnUtc is not { } storedWrite || Math.Abs((storedWrite.UtcDateTime - info.LastWriteTimeUtc).TotalSeconds) > 1;
            MediaFileInspection inspection = null;
            string hash = row?.ContentHash;
            // Unchanged files with a stored hash skip both inspection and hashing.
            if (changed || string.IsNullOrEmpty(hash))
            {
                Result<MediaFileInspection> inspected;
                await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
                    inspected = await _media.InspectAsync(info.Name, info.Length, stream, cancellationToken).ConfigureAwait(false);
                // A file that fails inspection is quarantined, and any row matched by its name
                // stays unmatched and is removed below.
                if (inspected.IsFailure)
                {
                    await QuarantineAsync(library.Root, path, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                inspection = inspected.Value;
                hash = await ComputeHashAsync(path, cancellationToken).ConfigureAwait(false);
            }

            // A file with no row under its name takes the first unmatched missing row of equal
            // size and hash, so moving "a/x.jpg" to "b/x.jpg" keeps the same row id.
            row ??= missing.FirstOrDefault(candidate => !matchedIds.Contains(candidate.Id) && candidate.SizeBytes == info.Length &&
                string.Equals(candidate.ContentHash, hash, StringComparison.OrdinalIgnoreCase));
            if (row is null)
            {
                inspection ??= await InspectPhysicalAsync(path, cancellationToken).ConfigureAwait(false);
                if (inspection is not null)
                {
                    row = new MediaFile
                    {
                        FolderId = folderId, FileName = info.Name, ContentType = inspection.ContentType, SizeBytes = info.Length,
                        Width = inspection.Width, Height = inspection.Height, StorageName = relativePath,
                        StorageModifiedOnUtc = info.LastWriteTimeUtc,
                        ContentHash = hash ?? await ComputeHashAsync(path, cancellationToken).ConfigureAwait(false),
                        Title = Path.GetFileNameWithoutExtension(info.Name)
                    };
                    _dbContext.Add(row);
                    rows.Add(row);
                }
            }
            else
            {
                // A matched row, including a previously soft-deleted one, is pointed at the
                // current file and restored.
                row.StorageName = relativePath;
                row.FolderId = folderId;
                row.FileName = info.Name;
                row.SizeBytes = info.Length;
                row.StorageModifiedOnUtc = info.LastWriteTimeUtc;
                row.ContentHash = hash;
                row.IsDeleted = false;
                row.DeletedOnUtc = null;
                // Content type and dimensions change only when the file was inspected in this
                // pass.
                if (inspection is not null)
                {
                    row.ContentType = inspection.ContentType;
                    row.Width = inspection.Width;
                    row.Height = inspection.Height;
                }
            }
            if (row is not null)
                matchedIds.Add(row.Id);
        }
        // Rows that matched no file and are not already flagged deleted are passed to Remove
        // before the single save.
        foreach (MediaFile row in rows.Where(row => !row.IsDeleted && !matchedIds.Contains(row.Id)))
            _dbContext.Remove(row);
        using (WritingFor(library))
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps InspectAsync and maps a failed Result to null.
    /// </summary>
    private async Task<MediaFileInspection> InspectPhysicalAsync(string path, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        Result<MediaFileInspection> inspected = await _media.InspectAsync(info.Name, info.Length, stream, cancellationToken).ConfigureAwait(false);
        return inspected.IsSuccess ? inspected.Value : null;
    }

    /// <summary>
    /// Moves the file into a "media-quarantine" directory beside the media root, for example
    /// ".../site/media/x.exe" to ".../site/media-quarantine/{guid}-x.exe". The version-7 Guid
    /// prefix keeps repeated names from colliding.
    /// </summary>
    private async Task QuarantineAsync(string libraryRoot, string sourcePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string parent = Directory.GetParent(libraryRoot).FullName;
        string quarantineRoot = Path.Combine(parent, "media-quarantine");
        Directory.CreateDirectory(quarantineRoot);
        string target = Path.Combine(quarantineRoot, $"{Guid.CreateVersion7():N}-{SafeFileName(Path.GetFileName(sourcePath))}");
        File.Move(sourcePath, target);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns SHA-256 as 64 uppercase hex characters; hashes are compared case-insensitively
    /// elsewhere.
    /// </summary>
    private static async Task<string> ComputeHashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Rejects any relative path that resolves outside the root, so "../x" throws. The root itself
    /// is accepted. This check relies on libraryRoot being a full path without a trailing
    /// separator, as RootPathOf produces.
    /// </summary>
    private static string ToFullPath(string libraryRoot, string relativePath)
    {
        string target = Path.GetFullPath(Path.Combine(libraryRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(libraryRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(target, libraryRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Media path escapes the elFinder volume.");
        return target;
    }

    /// <summary>
    /// Stored names always use '/' regardless of platform.
    /// </summary>
    internal static string ToRelativePath(string libraryRoot, string fullPath) => Path.GetRelativePath(libraryRoot, fullPath).Replace('\\', '/');

    private static bool IsInternalPath(string libraryRoot, string fullPath) =>
        ToRelativePath(libraryRoot, fullPath).Split('/', StringSplitOptions.RemoveEmptyEntries).Any(segment => segment.StartsWith(".", StringComparison.Ordinal));

    /// <summary>
    /// "a/" and "/b" give "a/b"; an empty left side returns the right side unchanged.
    /// </summary>
    private static string CombineRelative(string left, string right) =>
        string.IsNullOrEmpty(left) ? right : left.TrimEnd('/') + "/" + right.TrimStart('/');

    /// <summary>
    /// "a/b/c" gives "a/b", while a top-level name gives null, which ends SelfAndAncestors.
    /// </summary>
    private static string GetParentPath(string path)
    {
        int index = path.LastIndexOf('/');
        return index < 0 ? null : path[..index];
    }

    /// <summary>
    /// "a/b/c" yields "a/b/c", then "a/b", then "a".
    /// </summary>
    private static IEnumerable<string> SelfAndAncestors(string path)
    {
        for (string current = path; current is not null; current = GetParentPath(current))
            yield return current;
    }

    /// <summary>
    /// Replaces invalid, slash and control characters with '-', trims dots and spaces, falls back
    /// when blank, and caps the result at 120 characters. For example, "..Q1/Q2.." becomes "Q1-Q2".
    /// </summary>
    private static string SafeSegment(string value, string fallback)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string replaced = new(value.Trim().Select(character =>
            invalid.Contains(character) || character is '/' or '\\' || char.IsControl(character) ? '-' : character).ToArray());
        replaced = replaced.Trim('.', ' ');
        return string.IsNullOrWhiteSpace(replaced) ? fallback : replaced[..Math.Min(replaced.Length, 120)];
    }

    /// <summary>
    /// The extension is lowercased and appended without sanitizing; only the stem is cleaned.
    /// ".jpg" has an empty stem, so it becomes "file.jpg".
    /// </summary>
    private static string SafeFileName(string value)
    {
        string extension = Path.GetExtension(value).ToLowerInvariant();
        string stem = SafeSegment(Path.GetFileNameWithoutExtension(value), "file");
        return stem[..Math.Min(stem.Length, 220)] + extension;
    }

    /// <summary>
    /// Returns the desired path if it was free; otherwise returns the id-suffixed variant, which is
    /// reserved as well.
    /// </summary>
    private static string MakeUniquePath(string desired, HashSet<string> reserved, Guid id)
    {
        if (reserved.Add(desired))
            return desired;
        string parent = GetParentPath(desired) ?? string.Empty;
        string extension = Path.GetExtension(desired);
        string stem = Path.GetFileNameWithoutExtension(desired);
        string unique = CombineRelative(parent, $"{stem}-{id:N}{extension}");
        reserved.Add(unique);
        return unique;
    }

    /// <summary>
    /// Identifies one library by owning site and absolute root path; the root path is also the key
    /// in the initialized set.
    /// </summary>
    private sealed record LibraryRoot(int OwnerSiteId, string Root);
}
