using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Infrastructure.Backups;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Backups.Domain;
using Zenvavel.Platform.Features.Backups.Models;

namespace Zenvavel.Platform.Features.Backups.Services;

/// <summary>Read side of the backup screens: the history, the sources to choose from, and the tables to exclude.</summary>
/// <remarks>
/// The history and what is actually on disk are asked separately on purpose: the table is the operation journal, while
/// the archives can be removed from the server or copied by hand. Joining them blindly would hide exactly the cases an
/// operator needs to see -- an archive nobody asked about, or a row whose file is gone.
/// </remarks>
public sealed class BackupQueryService
{
    private readonly PlatformDbContext dbContext;
    private readonly LocalBackupStore store;
    private readonly IBackupSourceRegistry sources;

    public BackupQueryService(PlatformDbContext dbContext, LocalBackupStore store, IBackupSourceRegistry sources)
    {
        this.dbContext = dbContext;
        this.store = store;
        this.sources = sources;
    }

    public async Task<PagedResult<BackupListItem>> GetHistoryAsync(PagedQuery query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);

        // The page size is capped at 100 before it reaches the query.
        var normalized = query.Normalize(100);
        var records = dbContext.Set<BackupRecord>().AsNoTracking();

        if (!string.IsNullOrWhiteSpace(normalized.Search))
        {
            // The term is trimmed only after the whitespace check, so a search of blanks applies
            // no filter rather than matching everything containing a space.
            var search = normalized.Search.Trim();
            records = records.Where(record =>
                record.FileName.Contains(search) ||
                (record.Note != null && record.Note.Contains(search)));
        }

        // The total is counted on the filtered query before paging, so it reflects every match,
        // not just this page.
        var total = await records.CountAsync(cancellationToken).ConfigureAwait(false);

        // Paging assumes Page starts at 1 after normalization; page 1 skips zero rows.
        var page = await records
            .OrderByDescending(record => record.StartedOnUtc)
            .Skip((normalized.Page - 1) * normalized.PageSize)
            .Take(normalized.PageSize)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The disk listing is read once per request and matched ignoring case, so a row whose file
        // was renamed only in case still reports it as present. A duplicate name on disk throws
        // here.
        var onDisk = store.List().ToDictionary(file => file.FileName, StringComparer.OrdinalIgnoreCase);

        IReadOnlyList<BackupListItem> items = [.. page.Select(record => Map(record, onDisk.ContainsKey(record.FileName)))];

        return new PagedResult<BackupListItem>(items, normalized.Page, normalized.PageSize, total);
    }

    public async Task<BackupRecord?> FindAsync(Guid id, CancellationToken cancellationToken)
    {
        return await dbContext.Set<BackupRecord>()
            .FirstOrDefaultAsync(record => record.Id == id, cancellationToken)
            .ConfigureAwait(false);
    }

    public long GetStoredBytes() => store.List().Sum(file => file.Size);

    public async Task<HashSet<string>> GetKnownFileNamesAsync(CancellationToken cancellationToken)
    {
        var names = await dbContext.Set<BackupRecord>().AsNoTracking().Select(record => record.FileName).ToListAsync(cancellationToken).ConfigureAwait(false);
        // This set compares names with the default, case-sensitive comparer, unlike the
        // case-insensitive matching used against the disk elsewhere.
        return new HashSet<string>(names);
    }

    public async Task<IReadOnlyList<BackupSegmentOption>> GetSegmentOptionsAsync(CancellationToken cancellationToken)
    {
        var options = new List<BackupSegmentOption>(sources.All.Count);
        foreach (var source in sources.All)
        {
            var descriptor = source.Descriptor;

            // A source that cannot be checked keeps its entry but carries the reason: hiding it entirely would look
            // as if the product were shipped without it, which is not what is wrong.
            var available = await source.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
            // The estimate is only asked of sources that passed the availability check, with no
            // options given; an unavailable source shows the unknown estimate instead.
            var estimate = available.IsSuccess
                ? await source.EstimateAsync(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), cancellationToken).ConfigureAwait(false)
                : BackupSourceEstimate.Unknown;

            options.Add(new BackupSegmentOption
            {
                Id = descriptor.Id,
                Title = descriptor.Title,
                Description = descriptor.Description,
                Icon = descriptor.Icon,
                SelectedByDefault = descriptor.IncludedByDefault,
                SupportsItemSelection = descriptor.SupportsItemSelection,
                Estimate = estimate.Summary,
                UnavailableReason = available.IsSuccess ? null : available.Error.Message
            });
        }

        return options;
    }

    public async Task<IReadOnlyList<BackupSelectableItem>> GetTablesAsync(CancellationToken cancellationToken)
    {
        // Only the source with id "database" offers tables; without it, or when it is unavailable,
        // the list is empty rather than an error.
        var database = sources.Find("database");
        if (database is null)
        {
            return [];
        }

        var available = await database.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        return available.IsSuccess
            ? await database.GetSelectableItemsAsync(cancellationToken).ConfigureAwait(false)
            : [];
    }

    private BackupListItem Map(BackupRecord record, bool fileExists) => new()
    {
        Id = record.Id,
        FileName = record.FileName,
        Kind = record.Kind,
        Status = record.Status,
        Segments = [.. record.SegmentIds.Select(DescribeSegment)],
        SizeBytes = record.SizeBytes,
        IsEncrypted = record.IsEncrypted,
        IsAutomatic = record.IsAutomatic,
        Note = record.Note,
        ErrorMessage = record.ErrorMessage,
        StartedBy = record.StartedBy,
        ProductVersion = record.ProductVersion,
        StartedOnUtc = record.StartedOnUtc,
        DurationSeconds = record.DurationSeconds,
        FileExists = fileExists
    };

    /// <summary>
    /// A segment whose source is no longer registered falls back to its raw id, so old history rows
    /// still display something.
    /// </summary>
    private string DescribeSegment(string id) => sources.Find(id)?.Descriptor.Title ?? id;
}
