/*
 * Media library controller for the admin: the library page, an elFinder connector with thumbnails,
 * and JSON actions on folder and file records. A connector request goes through a fixed sequence
 * of steps: read the command, require POST for writing commands, cap file and target counts, check
 * permissions, ask MediaLibraryCommandRules for a refusal, run the connector, reconcile after
 * writes, then rewrite upload and open answers. The record actions change the disk first, then
 * update and save records, then reconcile. Storage paths are relative, use '/' separators, and are
 * resolved by FullPath under the synchronizer's root for the current site.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Infrastructure.Data;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Media.Domain;
using Zenvavel.Platform.Features.Media.Models;
using Zenvavel.Platform.Features.Media.Services;

namespace Zenvavel.Platform.Features.Media.Controllers;

/// <summary>
/// The media library in the admin: the library page, the elFinder connector and its thumbnails, and the
/// record-level browse and edit actions the pickers use. The library folder is the authority: every change is
/// made on disk and the records follow through <see cref="MediaLibrarySynchronizer"/>.
/// </summary>
[Area("Admin")]
[Route("admin/media")]
[RequirePermission(MediaPermissions.View)]
public sealed class MediaLibraryController : Controller
{
    /// <summary>Commands that change the library: only posted, and followed by a reconcile.</summary>
    private static readonly HashSet<string> WritingCommands = ["upload", "mkdir", "rename", "rm", "paste", "resize"];

    private readonly ElFinderService _elFinder;
    private readonly IMediaLibraryLayout _layout;
    private readonly MediaLibrarySynchronizer _synchronizer;
    private readonly PlatformDbContext _dbContext;
    private readonly IPermissionChecker _permissions;
    private readonly IOptions<MediaOptions> _options;

    public MediaLibraryController(
        ElFinderService elFinder,
        IMediaLibraryLayout layout,
        MediaLibrarySynchronizer synchronizer,
        PlatformDbContext dbContext,
        IPermissionChecker permissions,
        IOptions<MediaOptions> options)
    {
        _elFinder = elFinder;
        _layout = layout;
        _synchronizer = synchronizer;
        _dbContext = dbContext;
        _permissions = permissions;
        _options = options;
    }

    /// <summary>The library page; with <c>picker=true</c> it picks files of <c>kind</c> for the page that opened it.</summary>
    [HttpGet("")]
    public async Task<IActionResult> Index(bool picker = false, string? kind = null, bool multiple = false, CancellationToken cancellationToken = default)
    {
        // A blank kind becomes "all"; the manage and delete grants and the size and batch limits
        // are handed to the view.
        var options = _options.Value;
        return View(new MediaIndexModel(
            picker,
            string.IsNullOrWhiteSpace(kind) ? "all" : kind.Trim(),
            multiple,
            await _permissions.IsGrantedAsync(MediaPermissions.Manage, cancellationToken),
            await _permissions.IsGrantedAsync(MediaPermissions.Delete, cancellationToken),
            options.MaxFileSizeBytes,
            options.MaxVideoFileSizeBytes,
            options.MaxBatchFiles));
    }

    /// <summary>
    /// The elFinder connector. Reading needs the view permission, changing the manage permission, and removing
    /// the delete permission; <see cref="MediaLibraryCommandRules"/> may refuse a command before it runs.
    /// </summary>
    [AcceptVerbs("GET", "POST")]
    [Route("elfinder/connector")]
    public async Task<IActionResult> Connector(CancellationToken cancellationToken)
    {
        // The form is read only for form content types; the command is taken from the query first,
        // then the form, and an empty command counts as a reading one.
        var form = Request.HasFormContentType ? await Request.ReadFormAsync(cancellationToken) : null;
        var command = Request.Query["cmd"].FirstOrDefault() ?? form?["cmd"].FirstOrDefault() ?? string.Empty;
        var writing = WritingCommands.Contains(command);
        // A writing command sent as GET is refused with 405 before any permission or limit check.
        if (writing && !HttpMethods.IsPost(Request.Method))
        {
            return StatusCode(StatusCodes.Status405MethodNotAllowed);
        }

        // One upload takes at most MaxBatchFiles files, and one command names at most MaxOperationTargets items.
        var targets = Request.Query["targets[]"].Count + (form?["targets[]"].Count ?? 0);
        // The file limit is checked first: with MaxBatchFiles 20 and 25 uploaded files, the answer
        // carries "20" even if the target count is also over its limit. Targets are counted from
        // the query and the form together.
        var exceeded = (form?.Files.Count ?? 0) > _options.Value.MaxBatchFiles ? _options.Value.MaxBatchFiles
            : targets > _options.Value.MaxOperationTargets ? _options.Value.MaxOperationTargets
            : (int?)null;
        if (exceeded is int limit)
        {
            // The answer uses elFinder's error-array shape, with the limit formatted in the
            // invariant culture.
            return Json(new { error = new[] { "errMaxTargets", limit.ToString(System.Globalization.CultureInfo.InvariantCulture) } });
        }

        // The manage grant decides what the connector lets run; removing additionally needs the
        // delete grant and is refused here otherwise.
        var canWrite = await _permissions.IsGrantedAsync(MediaPermissions.Manage, cancellationToken);
        if (command == "rm" && !await _permissions.IsGrantedAsync(MediaPermissions.Delete, cancellationToken))
        {
            return Json(new { error = new[] { "errPerm" } });
        }

        // The same volumes and path reader serve the rules check and the later rewriting of the
        // answer.
        var connector = await _elFinder.CreateConnectorAsync(canWrite, cancellationToken);
        var volumes = await _layout.GetVolumesAsync(cancellationToken);
        var reader = _elFinder.CreatePathReader(volumes);
        // The rules receive a lookup that merges a key's query and form values, the names of the
        // uploaded files, and a resolver from hash to path; any non-null refusal is returned as
        // the error.
        var refusal = await MediaLibraryCommandRules.RefuseAsync(
            command,
            volumes,
            key => Request.Query[key].Concat(form is null ? [] : form[key]).OfType<string>().ToList(),
            form?.Files.Select(file => file.FileName).ToList() ?? [],
            reader.ResolveAsync);
        if (refusal is not null)
        {
            return Json(new { error = refusal });
        }

        var result = await connector.ProcessAsync(Request);
        if (writing)
        {
            // Every writing command is reconciled, whatever the connector answered.
            await _synchronizer.ReconcileAsync(cancellationToken);
        }

        // The answer is reparsed only when the connector returned a JsonResult with a value;
        // otherwise answer is null and the result passes through unchanged.
        var answer = result is JsonResult { Value: not null } json ? JsonSerializer.SerializeToNode(json.Value) as JsonObject : null;
        // Only an upload answer with an "added" array and an open answer with a "files" array are
        // rewritten.
        return command switch
        {
            "upload" when answer?["added"] is JsonArray added => await RefuseQuarantinedAsync(added, reader),
            "open" when answer?["files"] is JsonArray files => await LinkByIdAsync(files, volumes, reader, cancellationToken),
            _ => result,
        };
    }

    /// <summary>
    /// An uploaded file the reconcile quarantined (its content is not what its name says) is gone from the library:
    /// it is answered as refused, the way the connector refuses a type it does not take, not as added.
    /// </summary>
    private async Task<IActionResult> RefuseQuarantinedAsync(JsonArray added, MediaLibraryPathReader reader)
    {
        // Any warnings the connector already gave are kept and extended.
        var warnings = added.Root["warning"]?.AsArray().Select(item => (string)item!).ToList() ?? [];
        // The loop runs over a copy, so entries can be removed from the array inside it.
        foreach (var entry in added.ToList())
        {
            // After the reconcile, a hash that no longer resolves to a path means the file left
            // the library.
            if (await reader.ResolveAsync((string)entry!["hash"]!) is null)
            {
                added.Remove(entry);
                // Each dropped file adds the code and the file name as a pair.
                warnings.AddRange(["errUploadMime", (string)entry["name"]!]);
            }
        }

        // If every upload was dropped the answer is an error listing the warnings, for example
        // ["errUploadMime", "a.jpg"]; otherwise it carries the added entries and any warnings.
        return added.Count == 0 ? Json(new { error = warnings })
            : warnings.Count == 0 ? Json(new { added })
            : Json(new { added, warning = warnings });
    }

    /// <summary>
    /// A listed file's URL is its record's stable address, <c>/media/{id}/{name}</c>, which still answers (301 from
    /// an old name) after a rename or move, so the picker hands that and not the file's path.
    /// </summary>
    private async Task<IActionResult> LinkByIdAsync(JsonArray files, IReadOnlyList<MediaLibraryVolume> volumes, MediaLibraryPathReader reader, CancellationToken cancellationToken)
    {
        // Each listed entry is paired with its owning site and its path relative to that site's
        // root, the form record storage names use.
        var listed = new List<(JsonNode Entry, int Owner, string StorageName)>();
        // Entries with no url are left as the connector gave them.
        foreach (var entry in files.Where(entry => entry?["url"] is not null))
        {
            var hash = (string)entry!["hash"]!;
            // An entry is rewritten only when both its volume and its path on disk can be
            // resolved.
            if (ElFinderService.VolumeOf(volumes, hash) is { } volume && await reader.ResolveAsync(hash) is { } path)
            {
                listed.Add((entry, volume.OwnerSiteId, MediaLibrarySynchronizer.ToRelativePath(_synchronizer.RootPathOf(volume.OwnerSiteId), path.FullName)));
            }
        }

        var names = listed.Select(item => item.StorageName).Distinct().ToList();
        // One query fetches every candidate record across all sites without tracking; the owner
        // comes from the SiteId shadow property.
        var records = await _dbContext.Set<MediaFile>().AcrossSites().AsNoTracking()
            .Where(file => names.Contains(file.StorageName))
            .Select(file => new { Owner = EF.Property<int>(file, ISiteScoped.SiteId), file.StorageName, file.Id, file.FileName })
            .ToListAsync(cancellationToken);
        foreach (var (entry, owner, storageName) in listed)
        {
            // Owner and storage name must both match, since two sites can hold the same relative
            // name.
            if (records.FirstOrDefault(record => record.Owner == owner && record.StorageName == storageName) is { } record)
            {
                /// <summary>
                /// The stored file name is escaped and prefixed with PathBase, so the link also
                /// works under a sub-path.
                /// </summary>
                entry["url"] = $"{Request.PathBase}/media/{record.Id}/{Uri.EscapeDataString(record.FileName)}";
            }
        }

        // files.Root is the whole answer, returned with the rewritten URLs in place.
        return Json(files.Root);
    }

    /// <summary>A library image's thumbnail, at the URL <see cref="ElFinderService"/> gives the volumes.</summary>
    [HttpGet("elfinder/thumb/{hash}")]
    public async Task<IActionResult> Thumbnail(string hash, CancellationToken cancellationToken)
    {
        // Thumbnails are always served through a read-only connector.
        var connector = await _elFinder.CreateConnectorAsync(canWrite: false, cancellationToken);
        return await connector.GetThumbnailAsync(hash);
    }

    /// <summary>One folder's subfolders and a page of its files (or, with a search, of the whole library), as records.</summary>
    [HttpGet("browse")]
    public async Task<IActionResult> Browse([FromQuery] MediaBrowseQuery query, CancellationToken cancellationToken)
    {
        // Records are made sure to exist before anything is queried from them.
        await _synchronizer.EnsureInitializedAsync(cancellationToken);
        // A null FolderId lists the top-level folders; child and file counts are computed inside
        // the same query.
        var folders = await _dbContext.Set<MediaFolder>().AsNoTracking()
            .Where(folder => folder.ParentId == query.FolderId)
            .OrderBy(folder => folder.Name)
            .Select(folder => new MediaFolderItem(
                folder.Id,
                folder.ParentId,
                folder.Name,
                _dbContext.Set<MediaFolder>().Count(child => child.ParentId == folder.Id),
                _dbContext.Set<MediaFile>().Count(file => file.FolderId == folder.Id)))
            .ToListAsync(cancellationToken);

        var breadcrumbs = new List<MediaFolderItem>();
        // Walks up the parent chain, inserting each folder at the front so the trail reads from
        // the top down; it stops at a missing folder or after 64 levels.
        for (var id = query.FolderId; id is not null && breadcrumbs.Count < 64;)
        {
            var folder = await _dbContext.Set<MediaFolder>().AsNoTracking().FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
            if (folder is null)
            {
                break;
            }

            breadcrumbs.Insert(0, new MediaFolderItem(folder.Id, folder.ParentId, folder.Name, 0, 0));
            id = folder.ParentId;
        }

        // The trash view lifts the soft-delete filter and keeps only deleted files, across all
        // folders.
        var files = query.Trash
            ? _dbContext.Set<MediaFile>().IgnoreQueryFilters([ZenvavelQueryFilters.SoftDelete]).Where(file => file.IsDeleted)
            : _dbContext.Set<MediaFile>().AsQueryable();
        // A search covers the whole library instead of the current folder.
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            files = files.Where(file => file.FileName.Contains(term) || (file.Title != null && file.Title.Contains(term)));
        }
        else if (!query.Trash)
        {
            files = files.Where(file => file.FolderId == query.FolderId);
        }

        // Any other kind, including "all", leaves the files unfiltered.
        files = query.Kind switch
        {
            "image" => files.Where(file => file.ContentType.StartsWith("image/")),
            "video" => files.Where(file => file.ContentType.StartsWith("video/")),
            "document" => files.Where(file => file.ContentType == "application/pdf"),
            _ => files,
        };
        // An unknown sort orders by creation time, ascending only when Descending is false.
        files = (query.Sort, query.Descending) switch
        {
            ("name", false) => files.OrderBy(file => file.FileName),
            ("name", true) => files.OrderByDescending(file => file.FileName),
            ("size", false) => files.OrderBy(file => file.SizeBytes),
            ("size", true) => files.OrderByDescending(file => file.SizeBytes),
            (_, false) => files.OrderBy(file => file.CreatedOnUtc),
            _ => files.OrderByDescending(file => file.CreatedOnUtc),
        };

        // With 45 files and a page size of 20 there are 3 pages, so a request for page 5 becomes
        // page 3 and skips 40; zero files still gives one page.
        var pageSize = Math.Clamp(query.PageSize, 1, 200);
        var total = await files.CountAsync(cancellationToken);
        var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));
        var page = Math.Clamp(query.Page, 1, totalPages);
        var items = await files.AsNoTracking().Skip((page - 1) * pageSize).Take(pageSize)
            .Select(file => new MediaFileItem(
                file.Id, file.FolderId, file.FileName, file.ContentType, file.SizeBytes, file.Width, file.Height, file.ContentHash,
                file.AltText, file.Title, file.Caption, file.Description, file.CreatedOnUtc, file.ModifiedOnUtc, file.IsDeleted))
            .ToListAsync(cancellationToken);
        return Json(new MediaBrowserResult(folders, breadcrumbs, items, page, pageSize, total, totalPages));
    }

    [HttpPost("folders")]
    [RequirePermission(MediaPermissions.Manage)]
    public async Task<IActionResult> CreateFolder([FromBody] CreateMediaFolderRequest request, CancellationToken cancellationToken)
    {
        // An unknown parent id is refused rather than treated as the top level.
        var parent = request.ParentId is Guid parentId ? await FolderAsync(parentId, cancellationToken) : null;
        if (!IsValidName(request.Name) || (request.ParentId is not null && parent is null))
        {
            return BadRequest();
        }

        var path = Join(parent?.StoragePath, request.Name.Trim());
        // An existing file or directory of that name answers 409 without touching the disk.
        if (Path.Exists(FullPath(path)))
        {
            return Conflict();
        }

        // The directory is created before the record is added and saved.
        Directory.CreateDirectory(FullPath(path));
        var folder = new MediaFolder { Name = request.Name.Trim(), ParentId = parent?.Id, StoragePath = path };
        _dbContext.Add(folder);
        await _dbContext.SaveChangesAsync(cancellationToken);
        return Json(new MediaFolderItem(folder.Id, folder.ParentId, folder.Name, 0, 0));
    }

    [HttpPost("folders/{id:guid}/rename")]
    [RequirePermission(MediaPermissions.Manage)]
    public async Task<IActionResult> RenameFolder(Guid id, [FromBody] RenameMediaFolderRequest request, CancellationToken cancellationToken)
    {
        var folder = await FolderAsync(id, cancellationToken);
        if (folder is null || !IsValidName(request.Name))
        {
            return folder is null ? NotFound() : BadRequest();
        }

        var parent = folder.ParentId is Guid parentId ? await FolderAsync(parentId, cancellationToken) : null;
        // The new name is set on the tracked folder; MoveFolderToAsync does the save.
        folder.Name = request.Name.Trim();
        return await MoveFolderToAsync(folder, Join(parent?.StoragePath, folder.Name), cancellationToken);
    }

    [HttpPost("folders/{id:guid}/move")]
    [RequirePermission(MediaPermissions.Manage)]
    public async Task<IActionResult> MoveFolder(Guid id, [FromBody] MoveMediaFolderRequest request, CancellationToken cancellationToken)
    {
        var folder = await FolderAsync(id, cancellationToken);
        var parent = request.ParentId is Guid parentId ? await FolderAsync(parentId, cancellationToken) : null;
        if (folder is null || (request.ParentId is not null && parent is null))
        {
            return NotFound();
        }

        folder.ParentId = parent?.Id;
        // The folder keeps its directory name, the last segment of its storage path, falling back
        // to its display name.
        return await MoveFolderToAsync(folder, Join(parent?.StoragePath, Path.GetFileName(folder.StoragePath ?? folder.Name)), cancellationToken);
    }

    /// <summary>Edits a file's details; a new name or folder moves the file, its extension staying what it was.</summary>
    [HttpPost("files/{id:guid}")]
    [RequirePermission(MediaPermissions.Manage)]
    public async Task<IActionResult> UpdateFile(Guid id, [FromBody] UpdateMediaFileRequest request, CancellationToken cancellationToken)
    {
        // The record is tracked, so the field edits here are saved by MoveFilesAsync.
        var file = await _dbContext.Set<MediaFile>().FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (file is null)
        {
            return NotFound();
        }

        // The extension must stay the same ignoring case: "a.JPG" may become "b.jpg" but not
        // "b.png".
        if (!IsValidName(request.FileName)
            || !string.Equals(Path.GetExtension(request.FileName), Path.GetExtension(file.FileName), StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest();
        }

        file.Title = request.Title;
        file.AltText = request.AltText;
        file.Caption = request.Caption;
        file.Description = request.Description;
        return await MoveFilesAsync([file], request.FolderId, request.FileName.Trim(), cancellationToken);
    }

    [HttpPost("bulk/move")]
    [RequirePermission(MediaPermissions.Manage)]
    public async Task<IActionResult> BulkMove([FromBody] MediaBulkRequest request, CancellationToken cancellationToken)
    {
        // More ids than MaxOperationTargets are refused outright rather than trimmed.
        if (request.Ids.Count > _options.Value.MaxOperationTargets)
        {
            return BadRequest();
        }

        // Ids with no record are simply not in the list.
        var files = await _dbContext.Set<MediaFile>().Where(file => request.Ids.Contains(file.Id)).ToListAsync(cancellationToken);
        return await MoveFilesAsync(files, request.FolderId, null, cancellationToken);
    }

    /// <summary>Removes the files from the library folder; their records go with the next reconcile.</summary>
    [HttpPost("bulk/delete")]
    [RequirePermission(MediaPermissions.Delete)]
    public async Task<IActionResult> BulkDelete([FromBody] MediaBulkRequest request, CancellationToken cancellationToken)
    {
        if (request.Ids.Count > _options.Value.MaxOperationTargets)
        {
            return BadRequest();
        }

        // Records are read untracked because only their storage names are used; the response lists
        // every id that was found.
        var files = await _dbContext.Set<MediaFile>().AsNoTracking().Where(file => request.Ids.Contains(file.Id)).ToListAsync(cancellationToken);
        foreach (var file in files)
        {
            System.IO.File.Delete(FullPath(file.StorageName));
        }

        await _synchronizer.ReconcileAsync(cancellationToken);
        return Json(new { removed = files.Select(file => file.Id) });
    }

    /// <summary>Moves files into a folder (and, for one file, under a new name) on disk and in their records.</summary>
    private async Task<IActionResult> MoveFilesAsync(List<MediaFile> files, Guid? folderId, string? fileName, CancellationToken cancellationToken)
    {
        // A null folderId means the library root.
        var folder = folderId is Guid id ? await FolderAsync(id, cancellationToken) : null;
        if (folderId is not null && folder is null)
        {
            return NotFound();
        }

        foreach (var file in files)
        {
            // A new name applies only when one is given, as for the single-file edit; bulk moves
            // keep each file's name.
            var name = fileName ?? file.FileName;
            var target = Join(folder?.StoragePath, name);
            // The comparison is ordinal, so a change of case alone still moves the file on disk;
            // an unchanged target skips the disk.
            if (!string.Equals(target, file.StorageName, StringComparison.Ordinal))
            {
                if (Path.Exists(FullPath(target)))
                {
                    // An existing target at the new path answers 409.
                    return Conflict();
                }

                // The parent directory is created first so the move has somewhere to land.
                Directory.CreateDirectory(Path.GetDirectoryName(FullPath(target))!);
                System.IO.File.Move(FullPath(file.StorageName), FullPath(target));
            }

            file.FileName = name;
            file.FolderId = folder?.Id;
            file.StorageName = target;
            // The record's storage time is taken from the file on disk after the move.
            file.StorageModifiedOnUtc = new FileInfo(FullPath(target)).LastWriteTimeUtc;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
        // Records are saved first and then reconciled against the disk.
        await _synchronizer.ReconcileAsync(cancellationToken);
        return Json(new { moved = files.Select(file => file.Id) });
    }

    /// <summary>Moves a folder's directory to a new path and rewrites the paths of everything below it.</summary>
    private async Task<IActionResult> MoveFolderToAsync(MediaFolder folder, string path, CancellationToken cancellationToken)
    {
        var old = folder.StoragePath ?? string.Empty;
        // A folder with no storage path is refused, as is a move into its own subtree: old "a" to
        // "a/b/a".
        if (old.Length == 0 || path.StartsWith(old + "/", StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest();
        }

        // Records are rewritten only when the path really changes; the folder is still saved
        // either way.
        if (!string.Equals(old, path, StringComparison.Ordinal))
        {
            if (Path.Exists(FullPath(path)))
            {
                return Conflict();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FullPath(path))!);
            // The directory moves on disk before any record paths are rewritten.
            Directory.Move(FullPath(old), FullPath(path));
            // The trailing '/' keeps "a" from matching "ab/x"; old "a/b" to new "c/b" turns
            // "a/b/x.jpg" into "c/b/x.jpg".
            var prefix = old + "/";
            foreach (var below in await _dbContext.Set<MediaFolder>().Where(item => item.StoragePath != null && item.StoragePath.StartsWith(prefix)).ToListAsync(cancellationToken))
            {
                below.StoragePath = path + "/" + below.StoragePath![prefix.Length..];
            }

            // Soft-deleted files are rewritten too, so trash entries keep pointing at the moved
            // directory.
            foreach (var file in await _dbContext.Set<MediaFile>().IgnoreQueryFilters([ZenvavelQueryFilters.SoftDelete]).Where(item => item.StorageName.StartsWith(prefix)).ToListAsync(cancellationToken))
            {
                file.StorageName = path + "/" + file.StorageName[prefix.Length..];
            }
        }

        folder.StoragePath = path;
        await _dbContext.SaveChangesAsync(cancellationToken);
        await _synchronizer.ReconcileAsync(cancellationToken);
        return Json(new MediaFolderItem(folder.Id, folder.ParentId, folder.Name, 0, 0));
    }

    private Task<MediaFolder?> FolderAsync(Guid id, CancellationToken cancellationToken)
        => _dbContext.Set<MediaFolder>().FirstOrDefaultAsync(folder => folder.Id == id, cancellationToken);

    /// <summary>A path of the current site's library folder on disk; throws for one that leaves it.</summary>
    private string FullPath(string relativePath)
    {
        // The root is the current site's library folder.
        var root = _synchronizer.RootPath;
        // A path that fails normalization throws instead of being used.
        var normalized = MediaService.NormalizeStorageName(relativePath) ?? throw new InvalidOperationException("Invalid media path.");
        return Path.GetFullPath(Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// An empty or null folder puts the name at the root; "a/b" with "x" gives "a/b/x".
    /// </summary>
    private static string Join(string? folder, string name) => string.IsNullOrEmpty(folder) ? name : folder + "/" + name;

    /// <summary>
    /// A valid name is at most 128 characters after trimming, does not start with '.', and has no
    /// slash, backslash or invalid file-name character.
    /// </summary>
    private static bool IsValidName(string? name)
        => !string.IsNullOrWhiteSpace(name) && name.Trim().Length <= 128 && !name.Trim().StartsWith('.')
            && name.IndexOfAny(['/', '\\']) < 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}
