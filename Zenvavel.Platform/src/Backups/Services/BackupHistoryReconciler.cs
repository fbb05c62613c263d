using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Infrastructure.Backups;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Backups.Domain;

namespace Zenvavel.Platform.Features.Backups.Services;

/// <summary>
/// The disk is the source of truth for the archives: every archive carries its own manifest. When the service
/// restarts in the middle of an operation, or the history table is lost, reality and the bookkeeping drift apart.
/// This closes the gap before the first request arrives.
/// </summary>
/// <remarks>
/// It is deliberately tolerant. A row that fails to load is worth less than a recovered history, so a single bad
/// archive can never put a hole in the list of all of them -- and nothing here may keep the process from starting,
/// so the caller decides how much a failure is worth.
/// </remarks>
public sealed class BackupHistoryReconciler
{
    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web);

    private readonly IServiceScopeFactory scopeFactory;
    private readonly LocalBackupStore store;
    private readonly ILogger<BackupHistoryReconciler> logger;

    public BackupHistoryReconciler(IServiceScopeFactory scopeFactory, LocalBackupStore store, ILogger<BackupHistoryReconciler> logger)
    {
        this.scopeFactory = scopeFactory;
        this.store = store;
        this.logger = logger;
    }

    /// <returns>A one-line summary of what was done to the history, or <c>null</c> when there was nothing to do.</returns>
    public async Task<string?> ReconcileAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopeFactory.CreateAsyncScope();

        var dbContext = scope.ServiceProvider.GetService<PlatformDbContext>();
        if (dbContext is null)
        {
            return null;
        }

        var records = await dbContext.Set<BackupRecord>().ToListAsync(cancellationToken).ConfigureAwait(false);
        // Both maps compare names ignoring case, so an archive whose name differs from its row
        // only in letter case counts as known. A duplicate file name in the history or on disk
        // makes ToDictionary throw, which aborts the whole reconcile.
        var known = records.ToDictionary(record => record.FileName, StringComparer.OrdinalIgnoreCase);
        var onDisk = store.List().ToDictionary(file => file.FileName, StringComparer.OrdinalIgnoreCase);

        var recovered = 0;
        var repaired = 0;

        // An archive nobody registered, e.g. after its row was deleted with the history: the name and the manifest
        // carry everything that was written down about it.
        foreach (var file in onDisk.Values)
        {
            if (known.ContainsKey(file.FileName))
            {
                continue;
            }

            var manifest = TryRead(file.FullPath);
            if (manifest is null)
            {
                logger.LogWarning("An unreadable archive was skipped while rebuilding the history: {File}", file.FileName);
                continue;
            }

            dbContext.Set<BackupRecord>().Add(Describe(file.FileName, manifest, file.Size));
            recovered++;
        }

        // A run that never wrote a terminal state: the process died mid-operation. If its archive is there and
        // readable, the run actually finished and only the report is missing; otherwise it is over.
        foreach (var record in records.Where(record => record.Status == BackupRunStatus.Running))
        {
            // Running rows come from the snapshot loaded above, so an archive re-registered in the
            // first loop is never revisited here; recovered rows are always written as Completed.
            if (onDisk.TryGetValue(record.FileName, out var file) && TryRead(file.FullPath) is { } manifest)
            {
                record.Status = BackupRunStatus.Completed;
                record.SizeBytes = file.Size;
                record.ManifestJson = JsonSerializer.Serialize(manifest, ManifestJson);
                // A finish time already recorded wins; otherwise the archive's creation time is
                // the closest known moment the run ended.
                record.CompletedOnUtc ??= file.CreatedAtUtc;
            }
            else
            {
                record.Status = BackupRunStatus.Failed;
                // The message is only set when the run left none, so an earlier, more specific
                // error survives the repair.
                record.ErrorMessage ??= "این عملیات ناتمام ماند (سرویس در میانهٔ اجرا متوقف شد).";
                record.CompletedOnUtc ??= DateTimeOffset.UtcNow;
            }

            repaired++;
        }

        // Returning before saving keeps a quiet startup from touching the database at all; null
        // tells the caller there is nothing to report.
        if (recovered == 0 && repaired == 0)
        {
            return null;
        }

        // All additions and repairs go out in one SaveChanges, so a failure here records none of
        // them.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Backup history reconciled: {Recovered} archives re-registered, {Repaired} unfinished runs resolved.", recovered, repaired);

        // The summary names only the counts that are non-zero; with both zero the method has
        // already returned.
        return recovered > 0 && repaired > 0
            ? $"{recovered:N0} بستهٔ موجود روی دیسک دوباره ثبت شد و {repaired:N0} عملیات ناتمام بسته شد."
            : recovered > 0
                ? $"{recovered:N0} بستهٔ موجود روی دیسک دوباره به تاریخچه اضافه شد."
                : $"{repaired:N0} عملیات ناتمام در تاریخچه بسته شد.";
    }

    /// <summary>
    /// The manifest is the only record of who made the archive and when, so start and completion
    /// both take its creation time and the duration comes out as zero.
    /// </summary>
    private static BackupRecord Describe(string fileName, BackupManifest manifest, long size) => new()
    {
        FileName = fileName,
        Kind = manifest.Kind,
        Status = BackupRunStatus.Completed,
        Segments = string.Join(',', manifest.Segments.Select(segment => segment.Id)),
        SizeBytes = size,
        IsEncrypted = manifest.IsEncrypted,
        Note = manifest.Note,
        ProductVersion = manifest.Product.Version,
        ManifestJson = JsonSerializer.Serialize(manifest, ManifestJson),
        Destination = BackupDestinationKind.Local,
        StartedBy = manifest.CreatedBy,
        StartedOnUtc = manifest.CreatedAtUtc,
        CompletedOnUtc = manifest.CreatedAtUtc
    };

    /// <summary>
    /// Any archive that cannot be opened yields null rather than an exception, which is what lets
    /// one bad file be skipped without stopping the rest.
    /// </summary>
    private static BackupManifest? TryRead(string path)
    {
        var reader = BackupArchiveReader.Open(path);
        if (reader.IsFailure)
        {
            return null;
        }

        // The reader is disposed before the manifest is returned, so the file is not held open
        // while the loops continue.
        using (reader.Value)
        {
            return reader.Value.Manifest;
        }
    }
}

/// <summary>Runs <see cref="BackupHistoryReconciler"/> once, at startup, without ever failing it.</summary>
internal sealed class BackupHistoryReconcilerHostedService : IHostedService
{
    private readonly BackupHistoryReconciler reconciler;
    private readonly ILogger<BackupHistoryReconcilerHostedService> logger;

    public BackupHistoryReconcilerHostedService(BackupHistoryReconciler reconciler, ILogger<BackupHistoryReconcilerHostedService> logger)
    {
        this.reconciler = reconciler;
        this.logger = logger;
    }

    /// <summary>
    /// Every exception, cancellation included, is logged and swallowed, so a failed reconcile never
    /// stops the host from starting.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await reconciler.ReconcileAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "The backup history could not be reconciled at startup.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
