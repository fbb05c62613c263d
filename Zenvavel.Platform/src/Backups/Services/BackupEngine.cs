/*
 * Builds backup archives from the registered sources a request selects, and records each run as a
 * BackupRecord history row. StartAsync validates the selection, checks each source's availability
 * and the estimated free space, takes the offline coordinator lease and the shared run state, and
 * saves a Running record. It then either runs inline or queues RunAsync as a background job that
 * resolves its own BackupEngine. ExecuteAsync writes the archive into a per-record workspace,
 * moves it into the store root, marks the record completed, then delivers it remotely, applies
 * retention and logs activity. CreateInlineAsync reuses that pipeline without taking the lease or
 * starting the run state.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Infrastructure.Backups;
using Zenvavel.Framework.Web.Runtime;
using Zenvavel.Platform.Features.Backups.Domain;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Backups.Services;

/// <summary>
/// Central backup orchestrator. It enumerates the registered domains rather than
/// knowing their internals, writes one archive through the framework format, and
/// records the outcome. Segment failures abort the run (a backup that silently
/// omits a domain is worse than one that reports failure) and the partial file is
/// discarded so nothing half-written is ever listed.
/// </summary>
public sealed class BackupEngine
{
    /// <summary>
    /// ExecuteAsync mutates the tracked BackupRecord and persists each change through this context,
    /// so one record instance is saved several times during a run.
    /// </summary>
    private readonly PlatformDbContext _dbContext;
    private readonly IBackupSourceRegistry _sources;
    private readonly LocalBackupStore _store;
    private readonly BackupOptions _options;
    private readonly ISystemVersionProvider _systemVersion;
    private readonly ISiteMetadataProvider _siteMetadata;
    /// <summary>
    /// Shared progress sink: TryStart claims it, Attach links it to a record, and Report, Log,
    /// Complete and Fail update it. It is also handed to segment writers and uploads as their
    /// progress target.
    /// </summary>
    private readonly BackupRunState _state;
    private readonly IBackgroundJobScheduler _jobs;
    /// <summary>
    /// The lease taken in StartAsync is released by RunAsync when the run ends, or by StartAsync's
    /// catch block if starting throws.
    /// </summary>
    private readonly OfflineOperationCoordinator _coordinator;
    /// <summary>
    /// Used to resolve optional services with GetService; a missing BackupDestinationService skips
    /// delivery and a missing IActivityLogger skips activity logging.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<BackupEngine> _logger;

    /// <summary>
    /// The same value is passed to TryAcquire and to every Release call on the coordinator.
    /// </summary>
    internal const string OperationOwner = "backup";

    public BackupEngine(
        PlatformDbContext dbContext, IBackupSourceRegistry sources, LocalBackupStore store,
        IOptions<BackupOptions> options, ISystemVersionProvider systemVersion,
        ISiteMetadataProvider siteMetadata, BackupRunState state, IBackgroundJobScheduler jobs,
        OfflineOperationCoordinator coordinator, IServiceProvider services, ILogger<BackupEngine> logger)
    {
        _dbContext = dbContext;
        _sources = sources;
        _store = store;
        _systemVersion = systemVersion;
        _siteMetadata = siteMetadata;
        _state = state;
        _jobs = jobs;
        _coordinator = coordinator;
        _services = services;
        _logger = logger;
        // Only options is null-checked: a null IOptions or a null Value throws here, while the
        // other dependencies are stored as given.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// A success result carries the new record id and means the run was started (inline: finished),
    /// not that the archive succeeded. Checks before the lease return failures, while exceptions
    /// after it are rethrown once state and lease are released.
    /// </summary>
    public async Task<Result<Guid>> StartAsync(
        BackupRequest request, string? startedBy, CancellationToken cancellationToken, bool runInline = false)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Resolve keeps registry order and drops ids no source matches, so a request naming only
        // unknown ids ends here with no_segments.
        var selected = Resolve(request.Segments);
        if (selected.Count == 0)
        {
            return Result.Failure<Guid>(new Error("backup.no_segments", "حداقل یک بخش برای پشتیبان‌گیری انتخاب کنید."));
        }

        /*
         * Every selected domain is asked whether it can answer and how much space it
         * needs BEFORE a lease is taken. An unavailable domain then refuses with
         * a clear reason instead of leaving a run that half-starts.
         */
        long estimatedBytes = 0;
        // Estimates are summed across sources, e.g. 200 MB for one and 50 MB for another give 250
        // MB to check against the store.
        foreach (var (source, selection) in selected)
        {
            var availability = await source.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
            if (availability.IsFailure)
            {
                // Keeps the source's error code but prefixes its message with the source title, so
                // the caller sees which domain refused.
                return Result.Failure<Guid>(new Error(
                    availability.Error.Code, "بخش «" + source.Descriptor.Title + "»: " + availability.Error.Message));
            }
            var estimate = await source.EstimateAsync(selection.Options, cancellationToken).ConfigureAwait(false);
            estimatedBytes += estimate.ByteSize;
        }

        // Free space is checked before any lease is taken, so a refusal here needs no cleanup.
        var space = _store.CheckFreeSpace(estimatedBytes);
        if (space.IsFailure)
        {
            return Result.Failure<Guid>(space.Error);
        }

        // The coordinator lease is taken before the run state; if the state then refuses, the
        // lease is released again so it is never held without a run.
        if (!_coordinator.TryAcquire(OperationOwner))
        {
            return Result.Failure<Guid>(new Error(
                "backup.busy", "عملیات نصب، بروزرسانی یا راه‌اندازی مجددی در حال اجراست."));
        }

        if (!_state.TryStart("در حال آماده‌سازی پشتیبان…"))
        {
            _coordinator.Release(OperationOwner);
            return Result.Failure<Guid>(new Error("backup.busy", "یک عملیات پشتیبان‌گیری یا بازیابی دیگر در حال اجراست."));
        }

        try
        {
            // The record carries the file name built from kind, start time and id, which later
            // fixes both the workspace file and the final path.
            var record = CreateRecord(request, startedBy);
            _dbContext.Set<BackupRecord>().Add(record);
            // Saving before the run starts makes a Running row visible in the history; the
            // caller's token still applies at this point.
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // Links the run state to the saved record so progress reports can be tied to it.
            _state.Attach(record.Id);

            if (runInline)
            {
                // Inline mode awaits the whole run, including RunAsync's lease release, before
                // returning.
                await RunAsync(request, record.Id, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Only the request and the Guid are captured, and the job resolves a fresh
                // BackupEngine from the provider it is given, so the queued run uses that
                // provider's context and services.
                var recordId = record.Id;
                await _jobs.EnqueueAsync(
                    (IServiceProvider provider, CancellationToken jobToken) =>
                        provider.GetRequiredService<BackupEngine>().RunAsync(request, recordId, jobToken),
                    cancellationToken).ConfigureAwait(false);
            }

            // The id is returned whether or not an inline run succeeded; the outcome is read from
            // the record's Status.
            return Result.Success(record.Id);
        }
        catch
        {
            // The run state is marked failed and the lease freed before rethrowing, so a failed
            // save or enqueue does not block later operations.
            _state.Fail("شروع پشتیبان‌گیری ناموفق بود.");
            _coordinator.Release(OperationOwner);
            throw;
        }
    }

    /// <summary>Executed on the fire-and-forget path; owns the operation gate.</summary>
    internal async Task RunAsync(BackupRequest request, Guid recordId, CancellationToken cancellationToken)
    {
        // The record is reloaded by id through this instance's context, because a queued run
        // executes on a different BackupEngine from the one that saved it.
        var record = await _dbContext.Set<BackupRecord>()
            .FirstOrDefaultAsync(candidate => candidate.Id == recordId, cancellationToken)
            .ConfigureAwait(false);
        if (record is null)
        {
            // With no record there is nothing to execute, so state and lease are closed here; the
            // try/finally below is never reached.
            _state.Fail("ردیف تاریخچهٔ پشتیبان پیدا نشد.");
            _coordinator.Release(OperationOwner);
            return;
        }

        try
        {
            // ownsRunState true makes success call Complete and failure call Fail on the run
            // state, ending the run.
            await ExecuteAsync(request, record, ownsRunState: true, protectedFileName: null, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs even when ExecuteAsync throws, so the lease never outlives the run.
            _coordinator.Release(OperationOwner);
        }
    }

    /// <summary>
    /// The synchronous variant for callers that already own the offline lease — the
    /// pre-restore safety copy. It reports into whatever run is current instead of
    /// opening one of its own.
    /// </summary>
    internal async Task<Result<Guid>> CreateInlineAsync(BackupRequest request, string? startedBy, CancellationToken cancellationToken, string? protectedFileName = null)
    {
        // Neither acquires the lease nor calls TryStart; with ownsRunState false, results are only
        // logged into the current run. The protected file name is passed to retention so that
        // package is never pruned by this backup.
        ArgumentNullException.ThrowIfNull(request);
        var record = CreateRecord(request, startedBy);
        _dbContext.Set<BackupRecord>().Add(record);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteAsync(request, record, ownsRunState: false, protectedFileName, cancellationToken).ConfigureAwait(false);
        // Status stays Completed even when remote delivery failed or was cancelled, so such a run
        // still yields success here.
        return record.Status == BackupRunStatus.Completed
            ? Result.Success(record.Id)
            : Result.Failure<Guid>(new Error("backup.safety_failed", record.ErrorMessage ?? "پشتیبان ایمنی ساخته نشد."));
    }

    private async Task ExecuteAsync(BackupRequest request, BackupRecord record, bool ownsRunState, string? protectedFileName, CancellationToken cancellationToken)
    {
        // Duration is stored in whole seconds, truncated: 12.9 s is recorded as 12.
        var stopwatch = Stopwatch.StartNew();
        var recordId = record.Id;
        // The archive is written inside a workspace keyed by the record id and only reaches the
        // store root under the same file name once it is complete.
        var workspace = _store.CreateWorkspace(recordId);
        var temporaryPath = Path.Combine(workspace, record.FileName);
        var finalPath = Path.Combine(_store.EnsureRoot(), record.FileName);

        try
        {
            var manifest = await BuildArchiveAsync(request, record, temporaryPath, workspace, cancellationToken).ConfigureAwait(false);

            _state.Report(BackupStage.Finalizing, 95, "در حال نهایی‌سازی بستهٔ پشتیبان…");
            // Moving only after the writer has completed keeps partial archives out of the root;
            // overwrite replaces any same-named file.
            File.Move(temporaryPath, finalPath, overwrite: true);

            stopwatch.Stop();
            record.Status = BackupRunStatus.Completed;
            // Size is read from the final file before delivery; DeliverAsync may read it again or
            // leave it when it deletes the local copy.
            record.SizeBytes = new FileInfo(finalPath).Length;
            record.ManifestJson = JsonSerializer.Serialize(manifest, ManifestJson);
            record.CompletedOnUtc = DateTimeOffset.UtcNow;
            record.DurationSeconds = (int)stopwatch.Elapsed.TotalSeconds;
            // CancellationToken.None ensures the Completed status is saved once the file is in
            // place, even if cancellation was requested meanwhile.
            await _dbContext.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);

            /*
             * Policy-driven distribution and aging both run ONLY after the archive
             * is complete and final. A failed upload leaves a clearly-flagged record
             * but never removes anything; a completed one keeps the local copy unless
             * the destination says otherwise.
             */
            try
            {
                // Only cancellation is caught here; any other exception from delivery reaches the
                // outer handler and records the run as Failed although the archive is already in
                // the root.
                await DeliverAsync(request, record, finalPath, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                record.Destination = BackupDestinationKind.Local;
                record.ErrorMessage = "بسته ساخته شد اما ارسال به مقصد راه‌دور لغو شد.";
                await _dbContext.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
                _state.Log(record.ErrorMessage);
            }
            // Retention runs after delivery, exempting the file just created and the optional
            // protected file.
            await ApplyRetentionAsync(record.FileName, protectedFileName).ConfigureAwait(false);
            await LogActivityAsync("system.backup.created", record).ConfigureAwait(false);

            /* When the run is owned by a caller, the write phase only adds a progress
             * note — no second "completed" event. */
            var done = "پشتیبان با موفقیت ساخته شد (" + FormatSize(record.SizeBytes) + ").";
            // Only the run's owner ends the run state; a nested caller gets a log line and keeps
            // its run open.
            if (ownsRunState)
            {
                _state.Complete(done);
            }
            else
            {
                _state.Log(done);
            }
            _logger.LogInformation("Backup {FileName} completed in {Seconds}s ({Bytes} bytes).", record.FileName, record.DurationSeconds, record.SizeBytes);
        }
        catch (OperationCanceledException)
        {
            // Cancellation anywhere in building, moving or saving records Cancelled; other
            // exceptions are logged and record Failed with the exception message, which FailAsync
            // truncates.
            await FailAsync(record, stopwatch, BackupRunStatus.Cancelled, "پشتیبان‌گیری لغو شد.", ownsRunState).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Backup {FileName} failed.", record.FileName);
            await FailAsync(record, stopwatch, BackupRunStatus.Failed, "پشتیبان‌گیری ناموفق بود: " + exception.Message, ownsRunState).ConfigureAwait(false);
        }
        finally
        {
            /* The finished archive was MOVED into place, so anything left here is a
             * partial artefact that must never be mistaken for a valid package. */
            TryDelete(temporaryPath);
            // The workspace is released after the leftover temporary file is removed, on every
            // outcome.
            _store.ReleaseWorkspace(recordId);
        }
    }

    /// <summary>Distributes a finished archive to its policy-chosen remote target.</summary>
    private async Task DeliverAsync(BackupRequest request, BackupRecord record, string archivePath, CancellationToken cancellationToken)
    {
        // Delivery needs both a RemoteTargetId and RemoteTarget in the destination list; e.g. an
        // id with only Local listed skips upload, and the record keeps the Destination chosen in
        // CreateRecord.
        if (request.RemoteTargetId is not { } destinationId
            || !request.Destinations.Contains(BackupDestinationKind.RemoteTarget))
        {
            return;
        }

        // Resolved optionally, so without this service remote delivery is skipped silently.
        var destinations = _services.GetService<BackupDestinationService>();
        if (destinations is null)
        {
            return;
        }

        // Upload is addressed by file name rather than path and reports progress into the same run
        // state.
        var uploaded = await destinations.UploadAsync(destinationId, record.FileName, _state, cancellationToken).ConfigureAwait(false);
        if (uploaded.IsFailure)
        {
            // A failed upload keeps the record Completed but switches it to Local with an
            // explanatory message, and returns before any remote reference is stored.
            record.Destination = BackupDestinationKind.Local;
            record.ErrorMessage = "بسته ساخته شد اما ارسال به مقصد راه‌دور ناموفق بود: " + uploaded.Error.Message;
            await _dbContext.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
            _state.Log(record.ErrorMessage);
            return;
        }

        record.RemoteReference = uploaded.Value;
        record.RemoteTargetId = destinationId;
        // A target that cannot be found is treated as keeping the local copy.
        var target = await destinations.FindAsync(destinationId, CancellationToken.None).ConfigureAwait(false);
        if (target?.DeleteLocalAfterUpload == true)
        {
            // After deletion SizeBytes keeps the value measured before delivery.
            _store.Delete(record.FileName);
            _state.Log("نسخهٔ محلی طبق تنظیمات مقصد حذف شد.");
        }
        else
        {
            // The file is re-measured only when the local copy is kept.
            record.SizeBytes = new FileInfo(archivePath).Length;
        }
        await _dbContext.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
        _state.Log("بسته به مقصد راه‌دور ارسال شد: " + uploaded.Value);
    }

    /*
     * A complete package carries every selected domain in ONE outer archive. When the
     * application domain is among them, all other domains are first written into an
     * inner payload archive, which is then embedded as the site data of the outer
     * archive that holds the application itself. The inner payload carries the
     * passphrase; the outer archive is written without one.
     */
    private async Task<BackupManifest?> BuildArchiveAsync(
        BackupRequest request, BackupRecord record, string archivePath, string workspace, CancellationToken cancellationToken)
    {
        // Resolving again from the request gives the same registry-ordered list that CreateRecord
        // stored in Segments.
        var segments = Resolve(request.Segments);
        // FirstOrDefault on the tuple list yields a default tuple with a null Source when no
        // application source is selected, which the check below relies on.
        var application = segments.FirstOrDefault(entry => entry.Source.Descriptor.Id == "application");
        var others = segments.Where(entry => entry.Source.Descriptor.Id != "application").ToList();
        var seed = new BackupManifestSeed
        {
            Id = record.Id,
            Kind = record.Kind,
            CreatedAtUtc = record.StartedOnUtc.UtcDateTime,
            CreatedBy = record.StartedBy,
            Note = record.Note,
            Product = new BackupProductInfo
            {
                Code = "zenvavel",
                Version = _systemVersion.CurrentVersion,
                ArchiveSchemaVersion = 1,
            },
            Site = await ReadSiteInfoAsync(cancellationToken).ConfigureAwait(false),
        };
        // A compression level on the request overrides the configured one; an unparsable
        // configured value falls back to Optimal.
        var compression = request.Compression ?? ParseCompression(_options.Compression);

        if (application.Source is null)
        {
            // Without the application source a single archive is written with the passphrase, and
            // progress starts at 0.
            return await WriteAsync(archivePath, others, request.Passphrase, seed, 0, compression, cancellationToken).ConfigureAwait(false);
        }

        /* 1) Build the site-data payload archive (the inner .pbz) into the workspace. */
        var innerArchive = Path.Combine(workspace, "backup-data.pbz");
        BackupManifest? innerManifest = null;
        // With no other segments no inner archive is written, so the outer archive has no nested
        // payload and its progress starts at 0.
        if (others.Count > 0)
        {
            innerManifest = await WriteAsync(innerArchive, others, request.Passphrase, seed, 0, compression, cancellationToken).ConfigureAwait(false);
        }

        /* 2) Build the outer application archive and embed the inner payload. */
        var manifest = await WriteAsync(
            archivePath,
            [application],
            null,
            seed with
            {
                NestedPayload = innerManifest is null ? null : "zenvavel-restore/backup.pbz",
                NestedPayloadEncrypted = innerManifest?.IsEncrypted,
            },
            others.Count > 0 ? 60 : 0,
            compression,
            cancellationToken,
            nested: innerManifest is null ? null : (innerArchive, innerManifest.Segments)).ConfigureAwait(false);
        return manifest;
    }

    private async Task<BackupManifest?> WriteAsync(
        string archivePath,
        IReadOnlyList<(IBackupSource Source, BackupSegmentSelection Selection)> segments,
        string? passphrase,
        BackupManifestSeed seed,
        int startPercent,
        CompressionLevel compression,
        CancellationToken cancellationToken,
        (string Path, IReadOnlyList<BackupSegmentInfo> Segments)? nested = null)
    {
        await using var writer = BackupArchiveWriter.Create(
            archivePath,
            new BackupArchiveWriterOptions
            {
                Passphrase = passphrase,
                Pbkdf2Iterations = _options.Pbkdf2Iterations,
                ChunkSize = _options.EncryptionChunkSize,
                Compression = compression,
                BufferSize = _options.BufferSize,
                MaxArchiveBytes = _options.MaxArchiveBytes,
                MinimumFreeDiskBytes = _options.MinimumFreeDiskBytes,
            });

        // Segment progress spreads from startPercent toward 90, at least 10 points wide. E.g.
        // start 0 with 4 segments: span 90, reported 0, 22 (22.5 rounds to even), 45 and 68.
        var span = Math.Max(90 - startPercent, 10);
        for (var index = 0; index < segments.Count; index++)
        {
            // Cancellation is checked before each segment, so a cancelled run stops between
            // sources.
            cancellationToken.ThrowIfCancellationRequested();
            var (source, selection) = segments[index];
            var descriptor = source.Descriptor;
            _state.Report(BackupStage.Exporting, startPercent + (int)Math.Round(index * span / (double)segments.Count), "در حال پشتیبان‌گیری از «" + descriptor.Title + "»…");

            /* Sensitive domains are written behind the archive cipher. */
            var context = writer.BeginSegment(new BackupSegmentRequest
            {
                SourceId = descriptor.Id,
                Title = descriptor.Title,
                EntryPrefix = descriptor.Id == "application" ? string.Empty : "payload/" + descriptor.Id,
                Encrypt = descriptor.Sensitive,
                Options = selection.Options,
                Progress = _state,
            });

            // EndSegment is called before the result is checked so the segment is closed first; a
            // failed capture then throws and the whole run is recorded Failed. The application
            // source writes at the archive root, others under payload/ plus their id.
            var captured = await source.CaptureAsync(context, cancellationToken).ConfigureAwait(false);
            var recorded = writer.EndSegment();
            if (captured.IsFailure)
            {
                throw new InvalidOperationException("بخش «" + descriptor.Title + "»: " + captured.Error.Message);
            }

            // Each finished segment logs its item count and byte size from the writer's record.
            _state.Log($"«{descriptor.Title}» ثبت شد: {recorded.ItemCount:N0} مورد، {FormatSize(recorded.ByteSize)}.");
        }

        /*
         * The site-data payload was already produced as its own archive; it is
         * embedded here as one opaque segment so it travels inside the complete
         * package, and its segment list is carried over into this manifest.
         */
        if (nested is { } payload)
        {
            // Fixed at 92 because all segment progress has stopped at or below 90.
            _state.Report(BackupStage.Finalizing, 92, "در حال افزودن دادهٔ سایت به بستهٔ کامل…");
            var entry = "zenvavel-restore/backup.pbz";
            // The prefix comes from the entry's directory with backslashes turned into forward
            // slashes, since GetDirectoryName uses the platform separator.
            var prefix = Path.GetDirectoryName(entry)!.Replace('\\', '/');
            var nestedContext = writer.BeginSegment(new BackupSegmentRequest
            {
                SourceId = "nested-payload",
                Title = "دادهٔ سایت",
                EntryPrefix = prefix,
                Encrypt = false,
                Progress = _state,
            });
            // The inner archive is stored as one file under the entry's file name.
            await nestedContext.AddFileAsync(Path.GetFileName(entry), payload.Path, cancellationToken).ConfigureAwait(false);
            writer.EndSegment();
            // The inner archive's segment descriptions are copied in so the outer manifest lists
            // every domain it carries.
            foreach (var segment in payload.Segments)
            {
                writer.AddSegmentInfo(segment);
            }
        }

        // Completing the writer produces the manifest that ExecuteAsync serialises into the
        // record.
        return await writer.CompleteAsync(seed, cancellationToken).ConfigureAwait(false);
    }

    private async Task<BackupSiteInfo> ReadSiteInfoAsync(CancellationToken cancellationToken)
    {
        try
        {
            /*
             * Unreadable site settings never abort a backup: the failure is logged
             * and the manifest carries empty site details instead.
             */
            var metadata = await _siteMetadata.GetAsync(cancellationToken).ConfigureAwait(false);
            // Only InvalidOperationException and DbException are absorbed; any other exception
            // propagates and fails the backup.
            return new BackupSiteInfo { Title = metadata.Name, Culture = metadata.DefaultCulture };
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Data.Common.DbException)
        {
            _logger.LogWarning(exception, "Site settings could not be read for the backup manifest.");
            return new BackupSiteInfo();
        }
    }

    private async Task ApplyRetentionAsync(string justCreated, string? protectedFileName)
    {
        // The store prunes beyond the configured count, skipping any name the predicate matches
        // case-insensitively, and returns the names it removed.
        var removed = _store.ApplyRetention(
            _options.DefaultRetentionCount,
            fileName => string.Equals(fileName, justCreated, StringComparison.OrdinalIgnoreCase)
                || (protectedFileName is not null && string.Equals(fileName, protectedFileName, StringComparison.OrdinalIgnoreCase)));
        // When nothing was pruned no history query is made.
        if (removed.Count == 0)
        {
            return;
        }

        /*
         * History rows whose files were removed by the retention policy are removed
         * too, so the history never lists a package that no longer exists.
         */
        var stale = await _dbContext.Set<BackupRecord>()
            .Where(record => removed.Contains(record.FileName))
            .ToListAsync(CancellationToken.None).ConfigureAwait(false);
        // Saved with CancellationToken.None, so the history is pruned even if the run was
        // cancelled after the files were removed.
        _dbContext.Set<BackupRecord>().RemoveRange(stale);
        await _dbContext.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);

        // Reports the number of pruned packages with group separators.
        _state.Log($"{removed.Count:N0} بستهٔ قدیمی طبق سیاست نگهداری حذف شد.");
    }

    private async Task FailAsync(BackupRecord record, Stopwatch stopwatch, BackupRunStatus status, string message, bool ownsRunState)
    {
        stopwatch.Stop();
        record.Status = status;
        // Messages over 2000 characters are cut, e.g. a 2500-character exception text keeps its
        // first 2000.
        record.ErrorMessage = message.Length > 2000 ? message[..2000] : message;
        record.CompletedOnUtc = DateTimeOffset.UtcNow;
        record.DurationSeconds = (int)stopwatch.Elapsed.TotalSeconds;
        try
        {
            // Database failures while saving are only logged so the run state below is still
            // updated; other exceptions propagate.
            await _dbContext.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is System.Data.Common.DbException or DbUpdateException)
        {
            _logger.LogError(exception, "The failed backup run could not be recorded.");
        }

        if (ownsRunState)
        {
            _state.Fail(message);
        }
        else
        {
            _state.Log(message);
        }
    }

    private async Task LogActivityAsync(string action, BackupRecord record)
    {
        // Resolved optionally; without an activity logger the event is skipped.
        var logger = _services.GetService<Zenvavel.Framework.Core.Auditing.IActivityLogger>();
        if (logger is null)
        {
            return;
        }

        await logger
            .LogAsync(action, "BackupRecord", record.Id.ToString(), $"{record.Kind} — {record.FileName}", CancellationToken.None)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a Running record. Destination is RemoteTarget when listed, otherwise the first listed
    /// kind, or the enum default when the list is empty. IsEncrypted is true only for a passphrase
    /// with non-whitespace characters.
    /// </summary>
    private BackupRecord CreateRecord(BackupRequest request, string? startedBy)
    {
        var segments = Resolve(request.Segments);
        var record = new BackupRecord
        {
            FileName = string.Empty,
            Kind = request.Kind,
            Status = BackupRunStatus.Running,
            Segments = string.Join(',', segments.Select(entry => entry.Source.Descriptor.Id)),
            Note = request.Note,
            IsEncrypted = !string.IsNullOrWhiteSpace(request.Passphrase),
            ProductVersion = _systemVersion.CurrentVersion,
            Destination = request.Destinations.Contains(BackupDestinationKind.RemoteTarget)
                ? BackupDestinationKind.RemoteTarget
                : request.Destinations.FirstOrDefault(),
            RemoteTargetId = request.RemoteTargetId,
            StartedBy = startedBy,
            StartedOnUtc = DateTimeOffset.UtcNow,
        };

        // The file name is set after construction because it needs the start time and id taken
        // from the new record.
        record.FileName = LocalBackupStore.BuildFileName(request.Kind, record.StartedOnUtc.UtcDateTime, record.Id);
        return record;
    }

    /// <summary>
    /// Records a package the administrator copied into the backup root by hand,
    /// taking its details from the package manifest.
    /// </summary>
    public async Task<BackupRecord> ImportAsync(
        string fileName, BackupManifest manifest, long sizeBytes, string? importedBy, CancellationToken cancellationToken)
    {
        // Creates a Completed, Local history row for an existing package; StartedOnUtc comes from
        // the manifest's creation time and CompletedOnUtc is the import time.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(manifest);

        var record = new BackupRecord
        {
            FileName = fileName,
            Kind = manifest.Kind,
            Status = BackupRunStatus.Completed,
            Segments = string.Join(',', manifest.Segments.Select(segment => segment.Id)),
            SizeBytes = sizeBytes,
            IsEncrypted = manifest.IsEncrypted,
            Note = string.IsNullOrWhiteSpace(manifest.Site.Title)
                ? "بارگذاری‌شده از فایل"
                : "بارگذاری‌شده از «" + manifest.Site.Title + "»",
            ProductVersion = manifest.Product.Version,
            ManifestJson = JsonSerializer.Serialize(manifest, ManifestJson),
            Destination = BackupDestinationKind.Local,
            StartedBy = importedBy,
            StartedOnUtc = manifest.CreatedAtUtc,
            CompletedOnUtc = DateTimeOffset.UtcNow,
        };

        _dbContext.Set<BackupRecord>().Add(record);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return record;
    }

    /// <summary>
    /// Only the history row is removed; the package file is left to other callers.
    /// </summary>
    public async Task DeleteRecordAsync(BackupRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);
        _dbContext.Set<BackupRecord>().Remove(record);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches request entries to registered sources by id, case-insensitively, in registry order;
    /// the first matching entry wins when an id is requested twice.
    /// </summary>
    private List<(IBackupSource Source, BackupSegmentSelection Selection)> Resolve(IReadOnlyList<BackupSegmentSelection> requested)
    {
        var result = new List<(IBackupSource, BackupSegmentSelection)>();
        foreach (var source in _sources.All)
        {
            var selection = requested.FirstOrDefault(candidate => string.Equals(candidate.SourceId, source.Descriptor.Id, StringComparison.OrdinalIgnoreCase));
            if (selection is not null)
            {
                result.Add((source, selection));
            }
        }

        return result;
    }

    /// <summary>
    /// Case-insensitive name parsing; values that do not parse fall back to Optimal.
    /// </summary>
    private static CompressionLevel ParseCompression(string value)
        => Enum.TryParse<CompressionLevel>(value, ignoreCase: true, out var parsed) ? parsed : CompressionLevel.Optimal;

    /// <summary>
    /// IO and access errors are swallowed so cleanup in a finally block cannot replace the run's
    /// own outcome; other exceptions still propagate.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Uses 1024-based units: 1536 bytes prints as 1.5 in kilobytes and 5,368,709,120 as 5 in
    /// gigabytes; below 1024 the raw count is used.
    /// </summary>
    internal static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024d * 1024 * 1024):0.##} گیگابایت",
        >= 1024 * 1024 => $"{bytes / (1024d * 1024):0.#} مگابایت",
        >= 1024 => $"{bytes / 1024d:0.#} کیلوبایت",
        _ => bytes + " بایت",
    };

    /// <summary>
    /// Web defaults give camelCase names; the one shared instance serialises manifests in both
    /// ExecuteAsync and ImportAsync.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web);
}
