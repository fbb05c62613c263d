using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Infrastructure.Backups;
using Zenvavel.Framework.Infrastructure.Backups.Database;
using Zenvavel.Framework.Infrastructure.Backups.Sources;
using Zenvavel.Framework.Web.Runtime;
using Zenvavel.Platform.Features.Backups.Domain;
using Zenvavel.Platform.Features.Backups.Models;

namespace Zenvavel.Platform.Features.Backups.Services;

/// <summary>
/// Browses and restores backup archives. A restore can begin with a safety backup of the current
/// state, so it is not a one-way step. Preview does the same opening and validation without
/// changing anything.
/// </summary>
public sealed class BackupRestoreService
{
    /// <summary>
    /// Paths the updater must leave untouched when it replaces the application files.
    /// </summary>
    private static readonly string[] ProtectedPaths =
    [
        "appsettings.Local.json", "App_Data/", "plugins/", "themes/", "updater/", "app_offline.htm",
    ];

    private const string OperationOwner = "backup-restore";

    private readonly BackupQueryService _query;
    private readonly BackupEngine _engine;
    private readonly BackupHistoryReconciler _reconciler;
    private readonly IBackupSourceRegistry _sources;
    private readonly LocalBackupStore _store;
    private readonly BackupRunState _state;
    private readonly IBackgroundJobScheduler _jobs;
    private readonly OfflineOperationCoordinator _coordinator;
    private readonly MaintenanceModeState _maintenance;
    private readonly UpdaterLauncher _updater;
    private readonly ISystemVersionProvider _systemVersion;
    private readonly Microsoft.Extensions.Hosting.IHostEnvironment _environment;
    private readonly IServiceProvider _services;
    private readonly Microsoft.Extensions.Logging.ILogger<BackupRestoreService> _logger;

    public BackupRestoreService(BackupQueryService query, BackupEngine engine,
        BackupHistoryReconciler reconciler, IBackupSourceRegistry sources, LocalBackupStore store,
        BackupRunState state, IBackgroundJobScheduler jobs, OfflineOperationCoordinator coordinator,
        MaintenanceModeState maintenance, UpdaterLauncher updater, ISystemVersionProvider systemVersion,
        Microsoft.Extensions.Hosting.IHostEnvironment environment, IServiceProvider services,
        Microsoft.Extensions.Logging.ILogger<BackupRestoreService> logger)
    {
        _query = query; _engine = engine; _reconciler = reconciler; _sources = sources; _store = store; _state = state;
        _jobs = jobs; _coordinator = coordinator; _maintenance = maintenance; _updater = updater; _systemVersion = systemVersion;
        _environment = environment; _services = services; _logger = logger;
    }

    /// <summary>Whether a restore can finish without human help — the updater or IIS hosting.</summary>
    public bool CanRestart => _updater.IsAvailable || _updater.IsHostedByIis;

    /// <summary>
    /// Everything the restore screen needs before asking the administrator anything: what is inside
    /// and which of it can run on this site. No passphrase is needed — only metadata leaves the archive.
    /// </summary>
    public async Task<Result<BackupRestoreViewModel>> DescribeAsync(Guid recordId, CancellationToken cancellationToken)
    {
        var opened = await OpenAsync(recordId, passphrase: null, requireUnlock: false, cancellationToken,
            need: PayloadNeed.OnlyIfUnknown).ConfigureAwait(false);
        if (opened.IsFailure)
        {
            return Result.Failure<BackupRestoreViewModel>(opened.Error);
        }

        using var archive = opened.Value;
        var (record, manifest) = (archive.Record, archive.Outer.Manifest);
        // An encrypted full backup hides its encryption flag in the payload itself.
        var encrypted = manifest.NestedPayloadEncrypted ?? archive.Payload.Manifest.IsEncrypted;
        var segments = new List<RestoreSegmentOption>(manifest.Segments.Count);
        // The nested payload is a container for the inner archive, not a restorable segment, so it
        // is not offered.
        foreach (var segment in manifest.Segments.Where(candidate => candidate.Id != "nested-payload"))
        {
            var source = _sources.Find(segment.Id);
            // Prefer the installed source's own title and icon.
            var descriptor = source?.Descriptor;
            string? blocked = null;
            if (segment.Id == "application")
            {
                // The application segment has no registered source. Whether it is available
                // depends only on the updater.
                blocked = _updater.IsAvailable ? null
                    : "برای بازیابی فایل‌های اجرایی، برنامهٔ بروزرسان باید روی سرور نصب باشد.";
            }
            else if (source is null)
            {
                blocked = "این بخش روی سایت فعلی نصب نیست و قابل بازیابی نیست.";
            }
            else
            {
                var available = await source.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
                if (available.IsFailure)
                {
                    blocked = available.Error.Message;
                }
            }

            segments.Add(new RestoreSegmentOption
            {
                Id = segment.Id,
                Title = descriptor?.Title ?? segment.Title,
                Icon = descriptor?.Icon ?? "bi-hdd",
                ItemCount = segment.ItemCount,
                ByteSize = segment.ByteSize,
                Summary = Describe(segment),
                BlockedReason = blocked,
                RequiresRestart = descriptor?.RestoreRequiresRestart ?? true,
                SupportsReplaceMode = segment.Id != "database",
            });
        }

        return Result.Success(new BackupRestoreViewModel
        {
            RecordId = record.Id,
            FileName = record.FileName,
            Kind = manifest.Kind,
            IsEncrypted = encrypted,
            SizeBytes = record.SizeBytes,
            CreatedAtUtc = manifest.CreatedAtUtc,
            SourceSite = manifest.Site.Title,
            SourceVersion = manifest.Product.Version,
            CurrentVersion = _systemVersion.CurrentVersion,
            Segments = segments,
            CanRestart = CanRestart,
        });
    }

    /// <summary>
    /// Validates a restore without performing it: opens and unlocks the archive and plans the
    /// database work. Returns what would change and what would block it.
    /// </summary>
    public async Task<Result<BackupRestorePreview>> PreviewAsync(Guid recordId,
        BackupRestoreRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var opened = await OpenAsync(recordId, request.Passphrase, requireUnlock: true, cancellationToken,
            need: PayloadNeed.Always).ConfigureAwait(false);
        if (opened.IsFailure)
        {
            return Result.Failure<BackupRestorePreview>(opened.Error);
        }

        using var archive = opened.Value;
        var manifest = archive.Outer.Manifest;
        var errors = new List<string>();
        var warnings = new List<string>();
        var steps = new List<string>();
        var tables = new List<string>();

        // The "application" segment is checked separately because SelectSegments never returns it.
        if (request.Segments.Contains("application", StringComparer.OrdinalIgnoreCase))
        {
            if (_updater.IsAvailable)
            {
                steps.Add("«فایل‌های اجرایی سایت»: کل برنامه با نسخهٔ داخل بسته جایگزین و سایت راه‌اندازی مجدد می‌شود.");
                warnings.Add("بازیابی فایل‌های اجرایی، نسخهٔ سایت را به نسخهٔ داخل بسته برمی‌گرداند. تنظیمات، پوشهٔ App_Data، افزونه‌ها و قالب‌ها دست‌نخورده می‌مانند.");
            }
            else
            {
                errors.Add("برای بازیابی فایل‌های اجرایی، برنامهٔ بروزرسان باید روی سرور نصب باشد.");
            }
        }

        var selected = SelectSegments(manifest, request.Segments);
        // A request for application files alone still counts as a selection, because it adds a
        // step even though SelectSegments excludes "application".
        if (selected.Count == 0 && steps.Count == 0)
        {
            errors.Add("هیچ بخش قابل بازیابی‌ای انتخاب نشده است.");
        }

        if (!string.Equals(manifest.Product.Version, _systemVersion.CurrentVersion, StringComparison.Ordinal))
        {
            warnings.Add($"این بسته با نسخهٔ {manifest.Product.Version} ساخته شده و نسخهٔ فعلی سایت {_systemVersion.CurrentVersion} است.");
        }

        foreach (var segment in selected)
        {
            var source = _sources.Find(segment.Id);
            if (source is null)
            {
                errors.Add($"بخش «{segment.Title}» روی این سایت نصب نیست.");
                continue;
            }

            // Only the database segment is planned in advance. For file segments, the preview
            // shows the item count from the manifest.
            if (segment.Id == "database" && source is DatabaseBackupSource databaseSource)
            {
                var context = archive.Payload.CreateSegmentContext(segment.Id,
                    BuildOptions(segment.Id, request), NullBackupProgress.Instance);
                var plan = await databaseSource.PlanRestoreAsync(context, cancellationToken).ConfigureAwait(false);
                if (plan.IsFailure)
                {
                    // A restore that cannot be planned is still allowed; this is a warning, not a refusal.
                    if (plan.Error.Code == "backup.plan_unavailable")
                    {
                        warnings.Add(plan.Error.Message);
                        steps.Add($"«{segment.Title}» بازیابی می‌شود.");
                        continue;
                    }

                    errors.Add(plan.Error.Message);
                    continue;
                }

                warnings.AddRange(plan.Value.Warnings);
                steps.Add($"«{segment.Title}»: {plan.Value.SelectedTableCount:N0} جدول بازنویسی می‌شود " +
                          $"(دادهٔ فعلی این جدول‌ها حذف و جایگزین می‌شود).");
                var excludedLog = segment.Meta("excludedLogTables");
                if (excludedLog is { Length: > 0 })
                {
                    // The archive lacks the log tables, so the site's current log and audit data stay as they are.
                    warnings.Add("این بسته جدول‌های گزارش و ممیزی را ندارد؛ آن‌ها بازیابی نمی‌شوند و دادهٔ فعلی سایت در آن‌ها دست‌نخورده می‌ماند (" + excludedLog + ").");
                }
                // This warning is shown only for table-per-transaction mode, where earlier tables
                // stay changed if a later one fails.
                if (request.TransactionMode == DatabaseRestoreTransactionMode.PerTable)
                {
                    warnings.Add("بازیابی در حالت «هر جدول جداگانه» اجرا می‌شود: فضای لاگ تراکنش کمتری لازم دارد، اما اگر وسط کار شکست بخورد تغییرات جدول‌های قبلی برگردانده نمی‌شوند و راه برگشت، بازیابی پشتیبان ایمنی است.");
                }

                // The tables listed are only the plan steps marked as selected.
                tables.AddRange(plan.Value.Steps.Where(step => step.Selected).Select(step => step.Target.FullName));
            }
            else
            {
                steps.Add(request.ReplaceFiles
                    ? $"«{segment.Title}»: {segment.ItemCount:N0} فایل بازیابی و فایل‌های اضافی حذف می‌شوند."
                    : $"«{segment.Title}»: {segment.ItemCount:N0} فایل بازیابی و جایگزین می‌شوند.");
            }
        }

        return Result.Success(new BackupRestorePreview
        {
            CanProceed = errors.Count == 0,
            Errors = errors,
            Warnings = warnings,
            Steps = steps,
            Tables = tables,
        });
    }

    /// <summary>
    /// Queues the restore and puts the site into maintenance mode for the whole run. The returned key
    /// lets the restore screen watch progress (the site cannot render it — its own database is being
    /// rewritten under it).
    /// </summary>
    public async Task<Result<string>> StartAsync(Guid recordId, BackupRestoreRequest request,
        string? startedBy, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Running the full preview first checks the passphrase, segment availability and database
        // plan before any lock or maintenance is taken.
        var preview = await PreviewAsync(recordId, request, cancellationToken).ConfigureAwait(false);
        if (preview.IsFailure)
        {
            return Result.Failure<string>(preview.Error);
        }

        if (!preview.Value.CanProceed)
        {
            return Result.Failure<string>(new Error("backup.restore_refused",
                string.Join(" ", preview.Value.Errors)));
        }

        // The locks are taken in the order coordinator, run state, maintenance. Every failure path
        // releases them in reverse order.
        if (!_coordinator.TryAcquire(OperationOwner))
        {
            return Result.Failure<string>(new Error("backup.busy",
                "عملیات نصب، بروزرسانی یا راه‌اندازی مجددی در حال اجراست."));
        }

        if (!_state.TryStart("در حال آماده‌سازی بازیابی…"))
        {
            _coordinator.Release(OperationOwner);
            return Result.Failure<string>(new Error("backup.busy",
                "یک عملیات پشتیبان‌گیری یا بازیابی دیگر در حال اجراست."));
        }

        var key = _maintenance.Begin(OperationOwner,
            "سایت در حال بازیابی از نسخهٔ پشتیبان است و چند دقیقهٔ دیگر باز می‌گردد.",
            estimatedMinutes: 120);
        // Maintenance was not started by this restore, so the run state and the coordinator are
        // released in reverse order of acquisition before refusing.
        if (key is null)
        {
            // Maintenance was already on for another reason; borrowing it would end that maintenance
            // when this restore finishes.
            _state.Release();
            _coordinator.Release(OperationOwner);
            return Result.Failure<string>(new Error("backup.busy", "سایت هم‌اکنون در حالت نگهداری است."));
        }

        try
        {
            await _jobs.EnqueueAsync(
                (provider, jobToken) => provider.GetRequiredService<BackupRestoreService>()
                    .RunAsync(recordId, request, startedBy, jobToken), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The job was never queued, so its finally block will not release any of this.
            _maintenance.End(OperationOwner);
            _state.Release();
            _coordinator.Release(OperationOwner);
            throw;
        }

        return Result.Success(key);
    }

    internal async Task RunAsync(Guid recordId, BackupRestoreRequest request, string? startedBy,
        CancellationToken cancellationToken)
    {
        var restart = false;
        try
        {
            // The run reopens the archive itself, with the default PayloadNeed.Always, because it
            // executes later in a background job scope.
            var opened = await OpenAsync(recordId, request.Passphrase, requireUnlock: true, cancellationToken).ConfigureAwait(false);
            if (opened.IsFailure)
            {
                _state.Fail(opened.Error.Message);
                return;
            }

            using var archive = opened.Value;
            var manifest = archive.Outer.Manifest;
            var selected = SelectSegments(manifest, request.Segments);
            // The application segment is restored separately (it needs the updater to replace running
            // files) and is excluded from the per-segment context loop below.
            var restoreApplication = request.Segments.Contains("application", StringComparer.OrdinalIgnoreCase)
                && archive.HasApplication;

            // A failed safety backup stops the run before any segment is touched.
            if (request.SafetyBackup)
            {
                _state.Report(BackupStage.Packaging, 5, "در حال گرفتن پشتیبان ایمنی از وضعیت فعلی…");
                var safety = await TakeSafetyBackupAsync(selected, startedBy, archive.Record.FileName, cancellationToken).ConfigureAwait(false);
                if (safety.IsFailure)
                {
                    _state.Fail("پشتیبان ایمنی ساخته نشد، بنابراین بازیابی انجام نشد: " + safety.Error.Message);
                    return;
                }

                _state.Log("پشتیبان ایمنی از وضعیت فعلی ساخته شد.");
            }

            var index = 0;
            foreach (var segment in selected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // SelectSegments keeps only segments whose source is found, which is why the
                // null-forgiving operator is used here.
                var source = _sources.Find(segment.Id)!;
                restart |= source.Descriptor.RestoreRequiresRestart;
                // Segment progress spans 10 to 90 percent. For example, with 3 segments, index 0,
                // 1 and 2 report 10, 37 and 63.
                _state.Report(BackupStage.Restoring, 10 + (int)Math.Round(index * 80.0 / selected.Count),
                    $"در حال بازیابی «{segment.Title}»…");
                var context = archive.Payload.CreateSegmentContext(segment.Id,
                    BuildOptions(segment.Id, request), _state);
                var result = await source.RestoreAsync(context, cancellationToken).ConfigureAwait(false);
                if (result.IsFailure)
                {
                    _state.Fail($"بازیابی «{segment.Title}» ناموفق بود: " + result.Error.Message);
                    return;
                }

                _state.Log($"«{segment.Title}» بازیابی شد.");
                index++;
            }

            // History is reconciled after the data segments, since a restored database can rewind
            // the backup records themselves.
            var resolverReset = await _reconciler.ReconcileAsync(cancellationToken).ConfigureAwait(false);
            if (resolverReset is not null)
            {
                _state.Log(resolverReset);
            }

            // The activity record is written after the database restore so that it is not
            // overwritten by the rewound tables.
            await LogActivityAsync(recordId, selected).ConfigureAwait(false);
            _logger.LogWarning("Backup {RecordId} was restored over the running site ({Segments}).",
                recordId, string.Join(", ", selected.Select(segment => segment.Id)));

            // The application files go last, after the data segments and the activity record. Once
            // the updater takes over, this process stops, and nothing after this point would run.
            if (restoreApplication && await RestoreApplicationAsync(archive, cancellationToken).ConfigureAwait(false))
            {
                // The updater takes over from here: it replaces the binaries, then relaunches the site.
                _state.Report(BackupStage.Restarting, 100, "بازیابی انجام شد. فایل‌های سایت جایگزین و سایت راه‌اندازی مجدد می‌شود…");
                return;
            }

            // A restart is attempted only when some restored source asked for one and the request
            // allows it. If the restart cannot be started, the run completes normally with a
            // prompt to restart by hand.
            if (restart && request.RestartAfter && TryRestart())
            {
                // The run stays in the restarting stage, so maintenance stays on until the site is back.
                _state.Report(BackupStage.Restarting, 100, "بازیابی انجام شد. سایت در حال راه‌اندازی مجدد است…");
                return;
            }

            _state.Complete(restart
                ? "بازیابی انجام شد. برای اعمال کامل تغییرات، سایت را راه‌اندازی مجدد کنید."
                : "بازیابی با موفقیت انجام شد.");
        }
        catch (OperationCanceledException)
        {
            _state.Fail("بازیابی لغو شد.");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The restore of backup {RecordId} failed.", recordId);
            _state.Fail("بازیابی ناموفق بود: " + exception.Message);
        }
        finally
        {
            // Maintenance stays on only while the site is restarting.
            if (_state.Current.Stage != BackupStage.Restarting)
            {
                _maintenance.End(OperationOwner);
            }

            _store.ReleaseWorkspace(recordId);
            _coordinator.Release(OperationOwner);
        }
    }

    /// <summary>
    /// Captures what the restore is about to overwrite as a local backup of the selected segments.
    /// Returns the new backup's id, or an empty id when there is nothing to capture.
    /// </summary>
    private async Task<Result<Guid>> TakeSafetyBackupAsync(IReadOnlyList<BackupSegmentInfo> selected,
        string? startedBy, string sourceFileName, CancellationToken cancellationToken)
    {
        // Only segments with an installed, non-application source are captured. If none remain,
        // the restore goes ahead with no safety backup.
        var segments = selected
            .Where(segment => _sources.Find(segment.Id) is { } source && source.Descriptor.Id != "application")
            .Select(segment => new BackupSegmentSelection { SourceId = segment.Id })
            .ToList();
        if (segments.Count == 0)
        {
            // An empty id means nothing was captured, and the caller treats it as success.
            return Result.Success(Guid.Empty);
        }

        return await _engine.CreateInlineAsync(new BackupRequest
        {
            Kind = BackupKind.Differential,
            Segments = segments,
            Note = "پشتیبان ایمنی پیش از بازیابی",
            Destinations = [BackupDestinationKind.Local],
        }, startedBy, cancellationToken, sourceFileName).ConfigureAwait(false);
    }

    /// <summary>
    /// Restarts the site after a restore. With the updater installed the site exits and the updater
    /// relaunches it. Without it, the site stops only when it runs under IIS, which starts it again.
    /// </summary>
    private bool TryRestart()
    {
        try
        {
            if (!_updater.IsAvailable)
            {
                // Without the updater, nothing is launched here. Under IIS the application is
                // stopped and IIS starts it again on the next request.
                if (!_updater.IsHostedByIis)
                {
                    return false;
                }

                _updater.StopApplicationAfterResponse("a backup restore");
                return true;
            }

            // `ContentRootPath`, not `Directory.GetCurrentDirectory()`: a service's working directory
            // is not necessarily the app folder.
            var backupRoot = Path.Combine(_environment.ContentRootPath, "App_Data", "backups");
            var stagingRoot = Path.Combine(backupRoot, "_restart");
            var staging = Path.Combine(stagingRoot, "staging");
            // The staging folder is emptied so that no files left by an earlier run are handed to
            // the updater. This restart request carries the current version and an empty staging
            // folder.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }

            Directory.CreateDirectory(staging);

            var launch = _updater.Launch(Path.Combine(stagingRoot, "restart-request.json"), new UpdaterRequest
            {
                Product = _updater.ProductCode,
                Version = _systemVersion.CurrentVersion,
                AppPath = _updater.ContentRootPath,
                StagingPath = staging,
                BackupPath = Path.Combine(stagingRoot, "backup"),
                LogPath = Path.Combine(stagingRoot, "restart.log"),
                ProtectedPaths = ProtectedPaths,
                VersionFileName = "version.json",
            });
            if (launch.IsFailure)
            {
                _logger.LogError("The post-restore restart could not be launched: {Error}", launch.Error.Message);
                return false;
            }

            _updater.StopApplicationAfterResponse("a backup restore");
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(exception, "The post-restore restart could not be prepared.");
            return false;
        }
    }

    private async Task<Result<OpenArchive>> OpenAsync(Guid recordId, string? passphrase, bool requireUnlock,
        CancellationToken cancellationToken, PayloadNeed need = PayloadNeed.Always)
    {
        var record = await _query.FindAsync(recordId, cancellationToken).ConfigureAwait(false);
        if (record is null)
        {
            return Result.Failure<OpenArchive>(new Error("backup.archive_missing", "ردیف پشتیبان پیدا نشد."));
        }

        var path = _store.ResolvePath(record.FileName);
        if (path.IsFailure)
        {
            return Result.Failure<OpenArchive>(path.Error);
        }

        var openedOuter = BackupArchiveReader.Open(path.Value);
        if (openedOuter.IsFailure)
        {
            return Result.Failure<OpenArchive>(openedOuter.Error);
        }

        var outer = openedOuter.Value;
        BackupArchiveReader? data = null;
        try
        {
            // Every restore and preview opens the inner payload; the describe screen only needs it
            // when the outer manifest does not record whether the payload is encrypted.
            var needsPayload = outer.Manifest.HasNestedPayload
                && (need != PayloadNeed.OnlyIfUnknown || outer.Manifest.NestedPayloadEncrypted is null);
            if (needsPayload)
            {
                var nested = await OpenNestedAsync(outer, recordId, cancellationToken).ConfigureAwait(false);
                if (nested.IsFailure)
                {
                    // Until OpenArchive is returned, this method owns both readers and must
                    // dispose them on every failure path. On success, ownership passes to the
                    // caller's using.
                    outer.Dispose();
                    return Result.Failure<OpenArchive>(nested.Error);
                }

                data = nested.Value;
            }

            var payload = data ?? outer;
            // The passphrase is checked against the payload, which is the inner archive for full
            // backups and the outer one otherwise.
            if (requireUnlock && payload.Manifest.IsEncrypted)
            {
                var unlocked = payload.Unlock(passphrase);
                if (unlocked.IsFailure)
                {
                    data?.Dispose();
                    outer.Dispose();
                    return Result.Failure<OpenArchive>(unlocked.Error);
                }
            }

            return Result.Success(new OpenArchive(record, outer, data, recordId));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            data?.Dispose();
            outer.Dispose();
            _logger.LogError(exception, "The nested payload of backup {RecordId} could not be opened.", recordId);
            return Result.Failure<OpenArchive>(new Error("backup.corrupt", "دادهٔ داخل بستهٔ کامل خوانده نشد: " + exception.Message));
        }
    }

    private async Task<Result<BackupArchiveReader>> OpenNestedAsync(BackupArchiveReader outer,
        Guid recordId, CancellationToken cancellationToken)
    {
        var entry = outer.Manifest.NestedPayload!;
        var extracted = Path.Combine(_store.CreateWorkspace(recordId), Path.GetFileName(entry));
        var expected = outer.Manifest.Entries.FirstOrDefault(candidate =>
            string.Equals(candidate.Path, entry, StringComparison.OrdinalIgnoreCase))?.Size ?? -1;
        // A payload already extracted to the workspace is reused only when its length matches the
        // manifest entry's size. When the manifest lists no size, expected stays -1 and the entry
        // is always extracted again.
        if (expected < 0 || !File.Exists(extracted) || new FileInfo(extracted).Length != expected)
        {
            await using var source = outer.OpenEntry(entry);
            await using var destination = new FileStream(extracted, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);
            await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        }

        return BackupArchiveReader.Open(extracted);
    }

    /// <summary>
    /// Extracts the `application` segment's entries to a staging folder and asks the persistent
    /// updater to replace the running binaries with it. Returns true once the updater is in
    /// control — the caller then exits cleanly and the updater relaunches the site.
    /// </summary>
    private async Task<bool> RestoreApplicationAsync(OpenArchive archive, CancellationToken cancellationToken)
    {
        if (!_updater.IsAvailable)
        {
            _state.Log("فایل‌های اجرایی بازیابی نشدند: برنامهٔ بروزرسان روی این سرور نیست.");
            return false;
        }

        _state.Report(BackupStage.Restoring, 88, "در حال آماده‌سازی فایل‌های اجرایی سایت…");
        // Each record gets its own work folder under App_Data, named by its id in "N" format (32
        // hex digits with no dashes).
        var workRoot = Path.Combine(_environment.ContentRootPath, "App_Data", "backups", "_restore",
            archive.RecordId.ToString("N"));
        var staging = Path.Combine(workRoot, "staging");
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, true);
        }

        Directory.CreateDirectory(staging);

        // Application entries are read from the outer archive, not from the payload.
        var context = archive.Outer.CreateSegmentContext("application",
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), _state);
        var extracted = 0;
        foreach (var entry in context.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // ResolveInside is used so that each entry path is placed under the staging folder.
            var destination = BackupPaths.ResolveInside(staging, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using var source = await context.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
            await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);
            await source.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            extracted++;
            // Progress for application files is reported once every 256 files (when the low 8 bits
            // are zero), not for every file.
            if ((extracted & 0xff) == 0)
            {
                _state.ReportItem(extracted, context.Entries.Count, "فایل‌های اجرایی");
            }
        }

        _state.Log($"{extracted:N0} فایل اجرایی برای جایگزینی آماده شد.");
        // The request carries the backup's own version, so the updater sets the site to the
        // version inside the archive.
        var launch = _updater.Launch(Path.Combine(workRoot, "restore-request.json"), new UpdaterRequest
        {
            Product = _updater.ProductCode,
            Version = archive.Outer.Manifest.Product.Version,
            AppPath = _updater.ContentRootPath,
            StagingPath = staging,
            BackupPath = Path.Combine(workRoot, "backup"),
            LogPath = Path.Combine(workRoot, "restore.log"),
            ProtectedPaths = ProtectedPaths,
            VersionFileName = "version.json",
        });
        if (launch.IsFailure)
        {
            _state.Log("اجرای برنامهٔ بروزرسان برای جایگزینی فایل‌ها ناموفق بود: " + launch.Error.Message);
            return false;
        }

        _updater.StopApplicationAfterResponse("a full backup restore");
        return true;
    }

    /// <summary>The chosen segments that actually exist in the manifest and this build.</summary>
    private List<BackupSegmentInfo> SelectSegments(Zenvavel.Framework.Core.Backups.BackupManifest manifest,
        IReadOnlyList<string> requested)
    {
        // Requested ids match case-insensitively, and duplicate ids collapse into one.
        var wanted = requested.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return manifest.Segments
            .Where(segment => wanted.Contains(segment.Id) && segment.Id != "application"
                && segment.Id != "nested-payload" && _sources.Find(segment.Id) is not null)
            .ToList();
    }

    private static Dictionary<string, string> BuildOptions(string segmentId, BackupRestoreRequest request)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The database gets only the transaction option. Other segments get "replace" only when
        // ReplaceFiles is set, and otherwise an empty option set.
        if (segmentId == "database")
        {
            options["restoreTransaction"] = request.TransactionMode.ToString();
        }
        else if (request.ReplaceFiles)
        {
            options["restoreMode"] = "replace";
        }

        return options;
    }

    /// <summary>
    /// Rows and tables are shown only when both metadata values exist. Otherwise the item count is
    /// shown, and a segment with zero items shows an empty summary.
    /// </summary>
    private static string Describe(BackupSegmentInfo segment) => segment.Meta("rows") is not null
        && segment.Meta("tables") is { } tables
        ? tables + " جدول، " + segment.Meta("rows") + " ردیف"
        : segment.ItemCount > 0 ? $"{segment.ItemCount:N0} مورد" : string.Empty;

    /// <summary>
    /// Records who restored which backup: restoring an old backup rewinds every table it describes,
    /// so the record has to outlive the restored tables themselves.
    /// </summary>
    private async Task LogActivityAsync(Guid recordId, IReadOnlyList<BackupSegmentInfo> segments)
    {
        var logger = _services.GetService<IActivityLogger>();
        if (logger is null)
        {
            return;
        }

        // CancellationToken.None is used so the record is still written once the restore has
        // already changed the site.
        await logger.LogAsync("system.backup.restored", "BackupRecord", recordId.ToString(),
            string.Join(", ", segments.Select(segment => segment.Title)), CancellationToken.None)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Why the second-level manifest may be skipped: only the "what is inside" screen can live with
    /// an archive that doesn't record its own encryption state — every actual restore (or its
    /// preview) must still open it.
    /// </summary>
    private enum PayloadNeed { Always, OnlyIfUnknown }

    /// <summary>An opened outer archive and, if this is a full backup, its independent inner payload.</summary>
    private sealed record OpenArchive(BackupRecord Record, BackupArchiveReader Outer,
        BackupArchiveReader? Data, Guid RecordId) : IDisposable
    {
        /// <summary>
        /// For full backups this is the inner archive. Otherwise it is the outer archive itself.
        /// </summary>
        public BackupArchiveReader Payload => Data ?? Outer;

        /// <summary>Whether this backup carries application binaries at all (full backups only).</summary>
        public bool HasApplication => Outer.Manifest.HasNestedPayload || Outer.Manifest.HasSegment("application");

        public void Dispose()
        {
            Data?.Dispose();
            Outer.Dispose();
        }
    }
}
