using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Infrastructure.Logging;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Audit.Services;

/// <summary>
/// The platform's implementation of <see cref="ISystemLogWriter"/>.
/// </summary>
/// <param name="dbContext">Scoped – the writer owns exactly one context, which is where the log is stored.</param>
/// <param name="cache">the platform cache, so a purge forgets the results it just changed</param>
internal sealed class SystemLogWriter(PlatformDbContext dbContext, HybridCache cache) : ISystemLogWriter
{
    /// <summary>
    /// Rows removed per statement when purging by age. Deleting in batches keeps each transaction – and the locks it holds –
    /// small enough that a large backlog does not become a single long table lock; the writer simply runs again until a
    /// batch comes back empty.
    /// </summary>
    private const int PurgeBatchSize = 5_000;

    /// <summary>A safety cap on the rows one purge removes, so an unexpectedly large backlog cannot turn one purge into an unbounded run.</summary>
    private const int PurgePassLimit = 500_000;

    /// <inheritdoc />
    public async Task WriteAsync(IReadOnlyList<SystemLog> entries, CancellationToken cancellationToken = default)
    {
        // A null list is a caller error; an empty one is not and returns before any context work.
        ArgumentNullException.ThrowIfNull(entries);

        if (entries.Count == 0)
        {
            return;
        }

        // AddRange is one-row-at-a-time work; detect-changes over every tracked entity on each of them is quadratic in the batch
        // size. Nothing else is tracked in this short-lived context, so the result is unchanged and the cost disappears.
        var autoDetect = dbContext.ChangeTracker.AutoDetectChangesEnabled;
        // The previous setting is captured first so the finally block can put it back exactly as
        // found, even if saving throws.
        dbContext.ChangeTracker.AutoDetectChangesEnabled = false;

        try
        {
            dbContext.Set<SystemLog>().AddRange(entries);
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            dbContext.ChangeTracker.AutoDetectChangesEnabled = autoDetect;
            // Clearing after every batch, success or failure, keeps the scoped context from
            // holding written or failed entries into the next call.
            dbContext.ChangeTracker.Clear();
        }
    }

    /// <inheritdoc />
    public async Task<int> PurgeAsync(DateTimeOffset olderThanUtc, CancellationToken cancellationToken = default)
    {
        var sql = BuildDeleteStatement();

        var removed = 0;

        // The check runs before each batch, so one purge can overshoot the cap by at most one
        // batch: at 495,000 removed, one more 5,000-row batch still runs, ending at 500,000.
        while (removed < PurgePassLimit)
        {
            // The cutoff travels as a parameter filling the {0} placeholder, never as text spliced
            // into the statement.
            var batch = await dbContext.Database.ExecuteSqlRawAsync(sql, [olderThanUtc], cancellationToken).ConfigureAwait(false);

            // A zero count means nothing older than the cutoff remains, so the loop stops before
            // reaching the cap.
            if (batch == 0)
            {
                break;
            }

            removed += batch;
        }

        // Removed rows change what the cached query results show, so those are forgotten – only when something was removed.
        if (removed > 0)
        {
            await cache.RemoveByTagAsync("zenvavel-system-log", cancellationToken).ConfigureAwait(false);
        }

        return removed;
    }

    /// <summary>
    /// Builds the purge statement from the model rather than from a hard-coded name, so if the table ever needs to live in a
    /// particular schema the writer still deletes from the right place.
    /// </summary>
    private string BuildDeleteStatement()
    {
        var managed = dbContext.Model.FindEntityType(typeof(SystemLog))
            ?? throw new InvalidOperationException("SystemLog is not mapped by the platform context.");

        var table = managed.GetTableName() ?? throw new InvalidOperationException("SystemLog has no table mapping.");
        var schema = managed.GetSchema();
        var store = StoreObjectIdentifier.Table(table, schema);
        // Falls back to the property name when no column mapping is found for this table.
        var createdOn = managed.FindProperty(nameof(SystemLog.CreatedOnUtc))?.GetColumnName(store) ?? nameof(SystemLog.CreatedOnUtc);

        // An unqualified name is left to the connection's default schema.
        var qualified = schema is null ? Quote(table) : $"{Quote(schema)}.{Quote(table)}";

        // The doubled braces leave a literal {0} for the parameter, giving for example "DELETE TOP
        // (5000) FROM [dbo].[SystemLogs] WHERE [CreatedOnUtc] < {0}".
        return $"DELETE TOP ({PurgeBatchSize}) FROM {qualified} WHERE {Quote(createdOn)} < {{0}}";
    }

    /// <summary>Brackets one identifier; names here come from the model and can never be user input, but the brackets are still
    /// doubled so a table genuinely named with a bracket in it could not escape the statement.</summary>
    private static string Quote(string identifier) =>
        $"[{identifier.Replace("]", "]]", StringComparison.Ordinal)}]";
}
