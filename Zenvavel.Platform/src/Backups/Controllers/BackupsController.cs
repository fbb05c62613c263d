/*
 * Serves the admin backup console: it lists packages, starts backup runs, reports run progress,
 * and downloads, verifies, imports, deletes and restores packages. Actions look records up through
 * the query service and reach package files through the local store by file name. Long work goes
 * to the engine or the restore service, and the Status endpoint reads their shared run state for
 * polling. A run is started by posting Create and then polling Status; a restore goes from the
 * Restore page to RestorePreview to the Restore post. Result failures become Ajax failures for
 * script-driven actions, or a TempData error plus a redirect to Index for page actions.
 */
using System.Globalization;

using Microsoft.AspNetCore.Mvc;

using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Infrastructure.Backups;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Runtime;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Backups.Models;
using Zenvavel.Platform.Features.Backups.Services;

namespace Zenvavel.Platform.Features.Backups.Controllers;

/// <summary>
/// Admin console for backups: create, download, verify, upload, delete,
/// and restore of backup packages.
/// </summary>
[Area("Admin")]
[Route("admin/backups")]
[RequirePermission("admin.backups.view")]
public sealed class BackupsController : Controller
{
    /// <summary>
    /// Catalog reads: history pages, single records, the stored byte total, and the segment and
    /// table options for the create form.
    /// </summary>
    private readonly BackupQueryService _query;
    /// <summary>
    /// Starts backup runs and writes or deletes catalog records, including the records for imported
    /// packages.
    /// </summary>
    private readonly BackupEngine _engine;
    private readonly BackupRestoreService _restoreService;
    private readonly BackupDestinationService _destinationService;
    /// <summary>
    /// Progress of the current run, read by Index and Status; nothing in this controller writes to
    /// it.
    /// </summary>
    private readonly BackupRunState _state;
    /// <summary>
    /// Maps package file names to paths under RootPath; every file access in this controller goes
    /// through it by file name.
    /// </summary>
    private readonly LocalBackupStore _store;
    /// <summary>
    /// Read through Value on each Index call, for the retention count shown on the page.
    /// </summary>
    private readonly Microsoft.Extensions.Options.IOptions<BackupOptions> _options;
    private readonly IActivityLogger _activityLogger;

    /// <summary>Creates the controller.</summary>
    public BackupsController(
        BackupQueryService query,
        BackupEngine engine,
        BackupRestoreService restoreService,
        BackupDestinationService destinationService,
        BackupRunState state,
        LocalBackupStore store,
        Microsoft.Extensions.Options.IOptions<BackupOptions> options,
        IActivityLogger activityLogger)
    {
        _query = query;
        _engine = engine;
        _restoreService = restoreService;
        _destinationService = destinationService;
        _state = state;
        _store = store;
        _options = options;
        _activityLogger = activityLogger;
    }

    /// <summary>Lists stored backup packages.</summary>
    [HttpGet("")]
    public async Task<IActionResult> Index(
        [FromQuery] int page,
        [FromQuery] string? search,
        CancellationToken cancellationToken)
    {
        // A missing or non-positive page falls back to page 1, so page=0 and page=-3 both query
        // page 1; Search passes through unchanged, null included.
        var query = new PagedQuery { Page = page <= 0 ? 1 : page, Search = search };
        var backups = await _query.GetHistoryAsync(query, cancellationToken).ConfigureAwait(false);
        // Stored bytes and free disk space are read fresh on every request, next to the history
        // page.
        return View(new BackupHistoryViewModel
        {
            Backups = backups,
            StoragePath = _store.RootPath,
            TotalBytes = _query.GetStoredBytes(),
            FreeDiskBytes = _store.GetFreeDiskBytes(),
            RetentionCount = _options.Value.DefaultRetentionCount,
            IsRunning = _state.IsRunning,
        });
    }

    /// <summary>Renders the create-backup form.</summary>
    [HttpGet("create")]
    [RequirePermission("admin.backups.create")]
    public async Task<IActionResult> Create(CancellationToken cancellationToken)
    {
        // Only enabled destinations are offered; each is projected to an (Id, Name) pair for the
        // remote target picker.
        var destinations = await _destinationService.ListEnabledAsync(cancellationToken).ConfigureAwait(false);
        return View(new BackupCreateViewModel
        {
            Segments = await _query.GetSegmentOptionsAsync(cancellationToken).ConfigureAwait(false),
            Tables = await _query.GetTablesAsync(cancellationToken).ConfigureAwait(false),
            FreeDiskBytes = _store.GetFreeDiskBytes(),
            StoragePath = _store.RootPath,
            RemoteTargets = new System.Collections.Generic.List<(Guid Id, string Name)>(
                destinations.Select(destination => (destination.Id, destination.Name))),
        });
    }

    /// <summary>Starts a backup run and returns its identifier.</summary>
    [HttpPost("create")]
    [RequirePermission("admin.backups.create")]
    public async Task<IActionResult> Create(
        [FromForm] BackupCreateRequest model,
        CancellationToken cancellationToken)
    {
        // Turns a null bound model into an immediate exception instead of a null dereference later
        // in BuildRequest.
        ArgumentNullException.ThrowIfNull(model);

        // An empty selection is rejected before the engine is called, so no run starts; duplicate
        // segments are removed later in BuildRequest.
        if (model.Segments.Length == 0)
        {
            return this.AjaxFailure("حداقل یک بخش برای پشتیبان‌گیری انتخاب کنید.");
        }

        // The user name may be null and is passed as is; on success, result.Value goes back to the
        // console as id.
        var result = await _engine.StartAsync(BuildRequest(model), User.Identity?.Name, cancellationToken).ConfigureAwait(false);
        return result.IsSuccess
            ? this.AjaxSuccess("پشتیبان‌گیری آغاز شد.", new { id = result.Value })
            : this.AjaxFailure(result.Error.Message);
    }

    /// <summary>Reports live progress of a run (polled by the console).</summary>
    [HttpGet("status")]
    public IActionResult Status()
    {
        // Reads Current once, so every field in the response comes from the same progress object;
        // Stage is sent as its enum name.
        var progress = _state.Current;
        return Ok(new
        {
            stage = progress.Stage.ToString(),
            percent = progress.Percent,
            message = progress.Message,
            detail = progress.Detail,
            error = progress.Error,
            id = progress.RecordId,
            running = progress.IsRunning,
            log = progress.Log,
        });
    }

    /// <summary>Downloads a stored package file.</summary>
    [HttpGet("{id:guid}/download")]
    [RequirePermission("admin.backups.download")]
    public async Task<IActionResult> Download(Guid id, [FromQuery] bool zip, CancellationToken cancellationToken)
    {
        // An unknown id gives a 404 rather than the redirect used for store failures below.
        var record = await _query.FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (record is null)
        {
            return NotFound();
        }

        var stream = _store.OpenRead(record.FileName);
        if (stream.IsFailure)
        {
            TempData["Error"] = stream.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        // The download is logged only after the stream opened, before the body is sent.
        await _activityLogger.LogAsync("system.backup.downloaded", "Backup", record.Id.ToString(), record.FileName, cancellationToken).ConfigureAwait(false);
        // With zip=true only the suggested name changes, so backup.pbz is offered as backup.zip;
        // the bytes and the application/zip type are the same either way, and range processing
        // lets clients fetch parts.
        var fileName = zip ? Path.ChangeExtension(record.FileName, ".zip") : record.FileName;
        return File(stream.Value, "application/zip", fileName, enableRangeProcessing: true);
    }

    /// <summary>Verifies package integrity: entry digests without a passphrase; with one, the encrypted metadata and segment contents too.</summary>
    [HttpPost("{id:guid}/verify")]
    public async Task<IActionResult> Verify(Guid id, [FromForm] string? passphrase, CancellationToken cancellationToken)
    {
        // Verification runs in stages that stop at the first failure: resolve the path, open the
        // archive, check entry digests, and then, only for encrypted packages with a passphrase,
        // unlock and check the decrypted contents.
        var record = await _query.FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (record is null)
        {
            return this.AjaxFailure("ردیف پشتیبان پیدا نشد.");
        }

        var path = _store.ResolvePath(record.FileName);
        if (path.IsFailure)
        {
            return this.AjaxFailure(path.Error.Message);
        }

        var opened = BackupArchiveReader.Open(path.Value);
        if (opened.IsFailure)
        {
            return this.AjaxFailure(opened.Error.Message);
        }

        // The reader is disposed when the method returns, whichever branch below returns.
        using var reader = opened.Value;
        // Progress goes to NullBackupProgress.Instance rather than to the run state that Status
        // reports.
        var verified = await reader.VerifyAsync(NullBackupProgress.Instance, cancellationToken).ConfigureAwait(false);
        if (verified.IsFailure)
        {
            return this.AjaxFailure(verified.Error.Message);
        }

        // For an unencrypted package the digest pass is the whole check, so success is returned
        // here with the entry count formatted with N0 group separators.
        if (!reader.Manifest.IsEncrypted)
        {
            return this.AjaxSuccess($"بسته سالم است: {reader.Manifest.Entries.Count:N0} فایل بررسی شد.");
        }

        // An encrypted package without a passphrase still reports success, but only for the
        // digests; the message asks for the passphrase to check the contents.
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            return this.AjaxSuccess($"اثر انگشت {reader.Manifest.Entries.Count:N0} فایل درست است. برای بررسی رمز عبور و محتوای رمزشده، رمز بسته را وارد کنید.");
        }

        // A wrong passphrase is reported from Unlock, before VerifyContentAsync is reached.
        var unlocked = reader.Unlock(passphrase);
        if (unlocked.IsFailure)
        {
            return this.AjaxFailure(unlocked.Error.Message);
        }

        // Content verification relies on the successful Unlock above; the count in the message is
        // again the manifest entry count.
        var content = await reader.VerifyContentAsync(NullBackupProgress.Instance, cancellationToken).ConfigureAwait(false);
        return content.IsSuccess
            ? this.AjaxSuccess($"بسته سالم است و رمز عبور درست است: {reader.Manifest.Entries.Count:N0} فایل رمزگشایی و بررسی شد.")
            : this.AjaxFailure(content.Error.Message);
    }

    /// <summary>Restore page: the package's contents plus a target picker.</summary>
    [HttpGet("{id:guid}/restore")]
    [RequirePermission("admin.backups.restore")]
    public async Task<IActionResult> Restore(Guid id, CancellationToken cancellationToken)
    {
        // DescribeAsync builds the whole view model; any failure, including an unknown id,
        // redirects to Index with its message.
        var model = await _restoreService.DescribeAsync(id, cancellationToken).ConfigureAwait(false);
        if (model.IsFailure)
        {
            TempData["Error"] = model.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        return View(model.Value);
    }

    /// <summary>Validates a restore without changing anything; returns warnings for the confirmation dialog.</summary>
    [HttpPost("{id:guid}/restore/preview")]
    [RequirePermission("admin.backups.restore")]
    public async Task<IActionResult> RestorePreview(Guid id, [FromForm] BackupRestoreRequest model, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Only validates; when the preview cannot proceed, the response is HTTP 422 with all
        // errors joined by spaces and the full preview attached, so the dialog can still show it.
        var preview = await _restoreService.PreviewAsync(id, model, cancellationToken).ConfigureAwait(false);
        if (preview.IsFailure)
        {
            return this.AjaxFailure(preview.Error.Message);
        }

        return preview.Value.CanProceed
            ? this.AjaxSuccess("پیش‌بررسی انجام شد.", preview.Value)
            : this.AjaxFailure(string.Join(" ", preview.Value.Errors), 422, preview.Value);
    }

    /// <summary>Starts the automatic restore and enters maintenance mode.</summary>
    [HttpPost("{id:guid}/restore")]
    [RequirePermission("admin.backups.restore")]
    public async Task<IActionResult> Restore(Guid id, [FromForm] BackupRestoreRequest model, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Receives the same form data that the preview checked, together with the acting user's
        // name, which may be null.
        var started = await _restoreService.StartAsync(id, model, User.Identity?.Name, cancellationToken).ConfigureAwait(false);
        if (started.IsFailure)
        {
            return this.AjaxFailure(started.Error.Message);
        }

        // The pass is issued only after a successful start, from the value StartAsync returned.
        HttpContext.IssueMaintenancePass(started.Value);
        return this.AjaxSuccess("بازیابی آغاز شد. سایت تا پایان کار در حالت نگهداری است.");
    }

    /// <summary>Imports an uploaded .pbz/.zip package so remote backups can be restored.</summary>
    [HttpPost("upload")]
    [RequirePermission("admin.backups.restore")]
    [RequestSizeLimit(8L * 1024 * 1024 * 1024)]
    [RequestFormLimits(MultipartBodyLengthLimit = 8L * 1024 * 1024 * 1024)]
    public async Task<IActionResult> Upload(IFormFile? archive, CancellationToken cancellationToken)
    {
        // Missing or zero-byte uploads are rejected before anything is written to disk.
        if (archive is null || archive.Length == 0)
        {
            TempData["Error"] = "فایلی انتخاب نشده است.";
            return RedirectToAction(nameof(Index));
        }

        // Only the client-supplied extension is checked here; the content is validated after
        // saving, by opening the file as an archive.
        var extension = Path.GetExtension(archive.FileName);
        if (!extension.Equals(".pbz", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            TempData["Error"] = "فقط فایل با پسوند .pbz یا .zip پذیرفته می‌شود.";
            return RedirectToAction(nameof(Index));
        }

        // The stored name never uses the client's file name: it is built from a UTC timestamp and
        // the last eight hex characters of a version 7 GUID, and it always ends in .pbz, giving
        // imported-<yyyyMMdd-HHmmss>-<8 hex>.pbz.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // The tail of a version 7 GUID holds random bits, unlike its time-ordered start, so two
        // uploads in the same second still get different names.
        var token = Guid.CreateVersion7().ToString("N", CultureInfo.InvariantCulture);
        var fileName = $"imported-{stamp}-{token[^8..]}.pbz";
        // ResolvePath can still refuse the name, and then nothing is written.
        var path = _store.ResolvePath(fileName);
        if (path.IsFailure)
        {
            TempData["Error"] = path.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        // The root folder is created first; CreateNew throws instead of overwriting if a file with
        // that name already exists.
        _store.EnsureRoot();
        await using (var target = new FileStream(path.Value, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
        {
            // The block disposes the stream, so the file is flushed and closed before it is
            // reopened for reading.
            await archive.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }

        // Validate the stored upload; a corrupt one is deleted.
        var opened = BackupArchiveReader.Open(path.Value);
        if (opened.IsFailure)
        {
            _store.Delete(fileName);
            TempData["Error"] = opened.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        // Only the manifest is kept, and the reader is disposed before the import, so the file is
        // not held open while the record is written.
        BackupManifest manifest;
        using (var reader = opened.Value)
        {
            manifest = reader.Manifest;
        }

        // The recorded size is read from the saved file on disk, not from the Length the upload
        // reported.
        var record = await _engine.ImportAsync(fileName, manifest, new FileInfo(path.Value).Length, User.Identity?.Name, cancellationToken).ConfigureAwait(false);
        await _activityLogger.LogAsync("system.backup.imported", "Backup", record.Id.ToString(), fileName, cancellationToken).ConfigureAwait(false);
        TempData["Success"] = "بستهٔ پشتیبان بارگذاری شد و آمادهٔ بازیابی است.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>Deletes a package file and its catalog record.</summary>
    [HttpPost("{id:guid}/delete")]
    [RequirePermission("admin.backups.delete")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        var record = await _query.FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (record is null)
        {
            return NotFound();
        }

        // The file is removed first; if that fails, the catalog record stays and the error is
        // shown on Index.
        var file = _store.Delete(record.FileName);
        if (file.IsFailure)
        {
            TempData["Error"] = file.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        // The record is dropped only after its file is gone; the log entry uses the route id and
        // the old file name.
        await _engine.DeleteRecordAsync(record, cancellationToken).ConfigureAwait(false);
        await _activityLogger.LogAsync("system.backup.deleted", "Backup", id.ToString(), record.FileName, cancellationToken).ConfigureAwait(false);
        TempData["Success"] = "بستهٔ پشتیبان حذف شد.";
        return RedirectToAction(nameof(Index));
    }

    // Unchecked options collapse to nothing; table filters and the log
    // exclusion only travel with a database segment.
    private static BackupRequest BuildRequest(BackupCreateRequest model)
    {
        // Segment ids are deduplicated case-insensitively, so Database and database give one
        // selection, and Distinct keeps the first spelling as SourceId.
        var segments = new List<BackupSegmentSelection>(model.Segments.Length);
        foreach (var id in model.Segments.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only the segment whose id equals database, in any letter case, gets options; every
            // other segment gets an empty dictionary.
            if (string.Equals(id, "database", StringComparison.OrdinalIgnoreCase))
            {
                // The format is stored as its enum name.
                options["format"] = model.Format.ToString();
                if (model.Tables.Length > 0)
                {
                    // Selected tables are joined with commas, so users and orders become
                    // users,orders; with none selected the key is left out.
                    options["tables"] = string.Join(',', model.Tables);
                }

                // Format cannot decide this for SQL Server: its backup includes the transaction log by definition.
                if (model.ExcludeLogTables && model.Format is not DatabaseBackupFormat.Native)
                {
                    // Set only when requested and the format is not Native; otherwise the key is
                    // absent, never false.
                    options["excludeLogs"] = "true";
                }
            }

            // Each selection gets its own dictionary, so options never carry over between
            // segments.
            segments.Add(new BackupSegmentSelection { SourceId = id, Options = options });
        }

        // A remote destination with no target chosen falls back to Local instead of failing the
        // request.
        var destination = model.Destination is BackupDestinationKind.RemoteTarget && model.RemoteTargetId is null
            ? BackupDestinationKind.Local
            : model.Destination;

        // Blank notes and passphrases become null; the note is trimmed but the passphrase is kept
        // exactly as typed. One destination is always sent, and RemoteTargetId is cleared unless
        // that destination is RemoteTarget.
        return new BackupRequest
        {
            Kind = model.Kind,
            Segments = segments,
            Note = string.IsNullOrWhiteSpace(model.Note) ? null : model.Note.Trim(),
            Passphrase = string.IsNullOrWhiteSpace(model.Passphrase) ? null : model.Passphrase,
            Compression = model.Compression,
            Destinations = new[] { destination },
            RemoteTargetId = destination is BackupDestinationKind.RemoteTarget ? model.RemoteTargetId : null,
        };
    }
}
