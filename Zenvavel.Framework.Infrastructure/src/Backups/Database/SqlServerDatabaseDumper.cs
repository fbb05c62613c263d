/*
 * Copies the connected SQL Server database in one of three forms: a table-by-table dump through a
 * dump writer, a text script of INSERT statements, or a native BACKUP DATABASE file on the server
 * host. Both table-based paths follow the same sequence. They read a schema snapshot, narrow it
 * with SelectTables, open one connection, try a SNAPSHOT transaction, and then stream each table
 * through a reader opened by OpenTableReaderAsync. The script path adds a header that disables
 * constraints and a footer that re-checks them, and it renders every value with Literal. Expected
 * database and I/O failures come back as Result failures, while cancellation propagates to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Infrastructure.Backups.Database;

/// <summary>
/// Writes a copy of the SQL-Server database this application is connected to.
/// Three forms are supported:
/// <list type="bullet">
///   <item><description>a dump of every selected table written through the dump writer
///   (see <see cref="DumpAsync"/>);</description></item>
///   <item><description>a runnable data-restore script of <c>INSERT</c> statements
///   (see <see cref="DumpScriptAsync"/>);</description></item>
///   <item><description>a binary, compressed <b>native</b> backup (<c>.bak</c>) produced
///   by <c>BACKUP DATABASE</c> on the server host (see <see cref="BackupToDiskAsync"/>).</description></item>
/// </list>
/// Table rows are streamed, so memory use stays flat no matter how large the tables are.
/// </summary>
public sealed class SqlServerDatabaseDumper
{
    /// <summary>The EF Core migration-history table; it is recorded, never copied.</summary>
    public const string MigrationHistoryTable = "__EFMigrationsHistory";

    /// <summary>
    /// Supplies the schema snapshot (tables, migrations, unsupported columns); this class also uses
    /// its static OpenAsync and Quote helpers.
    /// </summary>
    private readonly SqlServerSchemaReader schemaReader;
    private readonly ILogger<SqlServerDatabaseDumper> logger;

    /// <summary>Builds the dumper from the project's own schema reader.</summary>
    public SqlServerDatabaseDumper(
        SqlServerSchemaReader schemaReader,
        ILogger<SqlServerDatabaseDumper> logger)
    {
        this.schemaReader = schemaReader;
        this.logger = logger;
    }

    /// <summary>
    /// Writes every selected table through the dump writer into
    /// <paramref name="output"/>, inside one <c>SNAPSHOT</c> transaction when the
    /// database allows it, so the copy is consistent across tables.
    /// </summary>
    public async Task<Result<DatabaseDumpReport>> DumpAsync(
        string connectionString,
        Stream output,
        DatabaseDumpOptions options,
        IBackupProgress progress,
        CancellationToken cancellationToken)
    {
        // The connection string is not checked here; it is passed on as given to the schema reader
        // and OpenAsync.
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(progress);

        try
        {
            // The schema is read from the connection string rather than over the connection opened
            // below, so the table list is fixed before the snapshot transaction starts.
            var snapshot = await schemaReader.ReadAsync(connectionString, cancellationToken).ConfigureAwait(false);
            var tables = SelectTables(snapshot, options.Tables, options.ExcludedTables);
            // An empty selection fails before any dump connection is opened or any byte is written
            // to the output.
            if (tables.Count == 0)
            {
                return Result.Failure<DatabaseDumpReport>(
                    new Error("backup.no_tables", "هیچ جدولی برای پشتیبان\u200Cگیری انتخاب نشده است."));
            }

            await using var connection = await SqlServerSchemaReader.OpenAsync(connectionString, cancellationToken)
                .ConfigureAwait(false);

            // The transaction is null when snapshot isolation is unavailable, and every command
            // then runs without one.
            var (transaction, consistent) = await BeginSnapshotAsync(connection, cancellationToken).ConfigureAwait(false);
            // Disposing a null resource in await using does nothing. If the block exits through an
            // exception before CommitAsync, disposing the transaction rolls it back.
            await using (transaction)
            {
                // The writer receives the full table list up front, so the tables passed to
                // WriteNextTableAsync must follow the same order as that list.
                var writer = new ZenvavelDumpWriter(
                    output, connection.Database, snapshot.Migrations, tables);
                await using (writer)
                {
                    long totalRows = 0;
                    for (var index = 0; index < tables.Count; index++)
                    {
                        var table = tables[index];
                        // The percentage counts tables already finished. With 3 tables, the
                        // reports are 0, 33 and 67.
                        progress.Report(BackupStage.DumpingDatabase, Percent(index, tables.Count),
                            $"در حال پشتیبان\u200Cگیری از جدول {table.FullName}…");

                        // Each reader is disposed at the end of its iteration. Without MARS, a
                        // SqlConnection allows only one open reader, so the next table's query
                        // needs the previous reader closed.
                        await using var read = await OpenTableReaderAsync(connection, transaction, table, options, cancellationToken)
                            .ConfigureAwait(false);

                        var estimated = table.EstimatedRows;
                        var label = $"جدول {table.FullName}";
                        // The callback passes the running row count and the table's estimated row
                        // count, so item progress can exceed the estimate when the estimate is
                        // stale.
                        var written = await writer.WriteNextTableAsync(
                            read.Reader,
                            progress: count => progress.ReportItem(count, estimated, label),
                            cancellationToken).ConfigureAwait(false);

                        totalRows += written;
                    }

                    // The commit comes only after every table has been read, so all reads share
                    // the one snapshot instant.
                    if (transaction is not null)
                    {
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }

                    logger.LogInformation(
                        "Database dump wrote {TableCount} tables and {RowCount} rows (snapshot consistent: {Consistent}).",
                        tables.Count, totalRows, consistent);

                    // The report's consistent flag tells the caller whether the copy is consistent
                    // across tables or only within each table.
                    return Result.Success(new DatabaseDumpReport(
                        connection.Database,
                        tables.Count,
                        totalRows,
                        snapshot.Migrations,
                        consistent,
                        snapshot.UnsupportedColumns));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it reaches the caller as cancellation instead of
            // becoming a Failure result.
            throw;
        }
        catch (Exception ex) when (ex is SqlException or NotSupportedException or InvalidOperationException)
        {
            // Only SqlException, NotSupportedException and InvalidOperationException become a
            // Failure. Any other exception propagates unchanged.
            logger.LogError(ex, "The database dump failed.");
            return Result.Failure<DatabaseDumpReport>(
                new Error("backup.dump_failed", $"پشتیبان\u200Cگیری از پایگاه\u200Cداده ناموفق بود: {ex.Message}"));
        }
    }

    /// <summary>
    /// Writes the database as a runnable data-restore SQL script into
    /// <paramref name="output"/>. Table constraints are disabled while it runs and
    /// re-checked at the end, so it restores in any order.
    /// </summary>
    public async Task<Result<DatabaseDumpReport>> DumpScriptAsync(
        string connectionString,
        Stream output,
        DatabaseDumpOptions options,
        IBackupProgress progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(progress);

        try
        {
            var snapshot = await schemaReader.ReadAsync(connectionString, cancellationToken).ConfigureAwait(false);
            var tables = SelectTables(snapshot, options.Tables, options.ExcludedTables);
            if (tables.Count == 0)
            {
                return Result.Failure<DatabaseDumpReport>(
                    new Error("backup.no_tables", "هیچ جدولی برای پشتیبان\u200Cگیری انتخاب نشده است."));
            }

            await using var connection = await SqlServerSchemaReader.OpenAsync(connectionString, cancellationToken)
                .ConfigureAwait(false);

            // The script gets the same snapshot treatment as DumpAsync, so the INSERT data for all
            // tables reflects one instant when possible.
            var (transaction, consistent) = await BeginSnapshotAsync(connection, cancellationToken).ConfigureAwait(false);

            // The script is plain text, so it is written to the caller's stream directly.
            var script = new StreamWriter(output, new UTF8Encoding(true), 64 * 1024, leaveOpen: true);
            // The writer emits a UTF-8 byte-order mark, buffers 64 KB, and leaves the caller's
            // stream open. It is disposed after the transaction block, so any buffered text is
            // flushed last.
            await using (script)
            {
                await using (transaction)
                {
                    // The header disables constraints on every selected table before any DELETE or
                    // INSERT, which lets the per-table sections run in snapshot order regardless
                    // of foreign keys.
                    await WriteScriptHeaderAsync(script, connection.Database, snapshot, tables).ConfigureAwait(false);

                    long totalRows = 0;
                    for (var index = 0; index < tables.Count; index++)
                    {
                        var table = tables[index];
                        progress.Report(BackupStage.DumpingDatabase, Percent(index, tables.Count),
                            $"در حال نوشتن اسکریپت جدول {table.FullName}…");

                        // Each table section is complete before the next begins, and its reader is
                        // closed inside WriteTableScriptAsync before the next table's query.
                        totalRows += await WriteTableScriptAsync(
                            script, connection, transaction, table, options, cancellationToken).ConfigureAwait(false);
                    }

                    // The footer re-enables the same tables' constraints with validation, so rows
                    // that break a foreign key make the restore fail at the end.
                    await WriteScriptFooterAsync(script, tables).ConfigureAwait(false);
                    // The text is flushed before the commit so the whole script is in the output
                    // stream when success is reported.
                    await script.FlushAsync(cancellationToken).ConfigureAwait(false);

                    if (transaction is not null)
                    {
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }

                    return Result.Success(new DatabaseDumpReport(
                        connection.Database,
                        tables.Count,
                        totalRows,
                        snapshot.Migrations,
                        consistent,
                        snapshot.UnsupportedColumns));
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is SqlException or NotSupportedException or InvalidOperationException)
        {
            logger.LogError(ex, "The database script export failed.");
            return Result.Failure<DatabaseDumpReport>(
                new Error("backup.dump_failed", $"ساخت اسکریپت پایگاه\u200Cداده ناموفق بود: {ex.Message}"));
        }
    }

    /// <summary>
    /// Backs the database up natively on the SQL-Server host (binary, compressed
    /// <c>.bak</c>). Falls back to an uncompressed native backup if the server refuses
    /// to compress.
    /// </summary>
    /// <returns>The full path the native backup file was written to.</returns>
    public async Task<Result<string>> BackupToDiskAsync(
        string connectionString,
        string directory,
        IBackupProgress progress,
        CancellationToken cancellationToken)
    {
        // Unlike the dump methods, this path reads no schema; it needs only a directory and a
        // connection.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(progress);

        try
        {
            // SQL Server writes the file itself, using a path on its own host —
            // so the web app only sees the file when both run on the same machine.
            Directory.CreateDirectory(directory);

            await using var connection = await SqlServerSchemaReader.OpenAsync(connectionString, cancellationToken)
                .ConfigureAwait(false);

            // The file name is the database name, a hyphen, and the UTC time as fourteen digits
            // (year to second). Two backups started in the same second would target the same file.
            var target = Path.Combine(
                directory,
                $"{connection.Database}-{DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}.bak");

            // BACKUP DATABASE gives no progress back through this call, so a single fixed 10
            // percent is reported before it starts.
            progress.Report(BackupStage.DumpingDatabase, 10, "در حال اجرای BACKUP DATABASE روی SQL Server…");

            // Any SqlException from the compressed attempt triggers the uncompressed retry, not
            // only a refusal to compress. A second failure is returned as that attempt's error.
            var attempt = await TryBackupAsync(connection, target, compress: true, cancellationToken).ConfigureAwait(false);
            if (attempt.IsFailure)
            {
                logger.LogInformation("BACKUP DATABASE with COMPRESSION was refused ({Error}); retrying uncompressed.",
                    attempt.Error.Message);
                attempt = await TryBackupAsync(connection, target, compress: false, cancellationToken).ConfigureAwait(false);
                if (attempt.IsFailure)
                {
                    return Result.Failure<string>(attempt.Error);
                }
            }

            // SQL Server resolved the path on its own host. If this process cannot see a file
            // there, the backup may still exist on the server, but a distinct failure is returned.
            if (!File.Exists(target))
            {
                return Result.Failure<string>(new Error(
                    "backup.native_unreachable",
                    "SQL Server فایل پشتیبان را ساخت اما وب\u200Cسرور به آن دسترسی ندارد. این حالت فقط وقتی کار می\u200Cکند که وب و SQL روی یک ماشین باشند."));
            }

            return Result.Success(target);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is SqlException or IOException or UnauthorizedAccessException)
        {
            // Directory creation and file checks on this host can throw IOException or
            // UnauthorizedAccessException, and these become backup.native_failed just as
            // SqlException does.
            logger.LogError(ex, "BACKUP DATABASE failed.");
            return Result.Failure<string>(
                new Error("backup.native_failed", $"اجرای BACKUP DATABASE ناموفق بود: {ex.Message}"));
        }
    }

    /// <summary>
    /// Resolves which tables a backup covers: the migration history and the excluded
    /// tables left out, and — when <paramref name="requested"/> is non-empty — limited
    /// to those names. An empty request means "everything".
    /// </summary>
    public static List<BackupTable> SelectTables(
        BackupSchemaSnapshot snapshot,
        IReadOnlyList<string>? requested,
        IReadOnlyCollection<string>? excluded = null)
    {
        // Tables are filtered in three steps: drop the migration history, drop exclusions, then
        // keep only requested names. Exclusion therefore wins over a request for the same table.
        ArgumentNullException.ThrowIfNull(snapshot);

        // Excluded tables match either by schema-qualified name or by bare name.
        var skip = excluded is null || excluded.Count == 0
            ? null
            : excluded
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Snapshot order is kept, and the dump writer and script both follow it.
        var tables = snapshot.Tables
            .Where(table => !string.Equals(table.Name, MigrationHistoryTable, StringComparison.OrdinalIgnoreCase))
            .Where(table => skip is null || (!skip.Contains(table.Name) && !skip.Contains(table.FullName)))
            .ToList();

        // A null or empty request returns every remaining table.
        if (requested is null || requested.Count == 0)
        {
            return tables;
        }

        // Accept either the bare table name or its schema-qualified form.
        var wanted = requested
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Bare names match in every schema. A request for Orders keeps both dbo.Orders and
        // sales.Orders. If every requested entry is blank, the set is empty, nothing matches, and
        // callers fail with backup.no_tables.
        return tables
            .Where(table => wanted.Contains(table.FullName) || wanted.Contains(table.Name))
            .ToList();
    }

    /// <summary>
    /// Math.Round uses banker's rounding here. For 1 of 8, 12.5 becomes 12, and a non-positive
    /// total reports 100.
    /// </summary>
    private static int Percent(int index, int total) =>
        total <= 0 ? 100 : (int)Math.Round(index * 100d / total);

    /// <summary>
    /// Opens a <c>SNAPSHOT</c>-isolation transaction when the database supports it, so
    /// every table is read as of one instant and the dump is consistent across tables.
    /// Otherwise it falls back to a plain read while noting that the copy is only
    /// per-table-consistent.
    /// </summary>
    private async Task<(SqlTransaction? Transaction, bool Consistent)> BeginSnapshotAsync(
        SqlConnection connection,
        CancellationToken cancellationToken)
    {
        try
        {
            // The query runs on the same connection the dump will use, before any transaction is
            // open.
            if (!await SupportsSnapshotAsync(connection, cancellationToken).ConfigureAwait(false))
            {
                logger.LogInformation(
                    "Snapshot isolation is not enabled on this database; the dump will be consistent per table but not across the whole database.");
                return (null, false);
            }

            // The SqlClient connection returns a SqlTransaction behind the DbTransaction type,
            // which the cast relies on.
            var transaction = (SqlTransaction)await connection
                .BeginTransactionAsync(IsolationLevel.Snapshot, cancellationToken)
                .ConfigureAwait(false);

            return (transaction, true);
        }
        catch (SqlException ex)
        {
            // A SqlException from either the state query or BeginTransactionAsync degrades to a
            // non-transactional read instead of failing the dump.
            logger.LogWarning(
                "Snapshot isolation could not be used ({Error}); the dump will be consistent per table but not across the whole database.",
                ex.Message);
            return (null, false);
        }
    }

    private static async Task<bool> SupportsSnapshotAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        // DB_ID() with no argument names the connection's current database.
        await using var command = new SqlCommand(
            "SELECT snapshot_isolation_state FROM sys.databases WHERE database_id = DB_ID();",
            connection);

        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Only state 1 (ON) counts. The transitional states and OFF, as well as a missing row or
        // NULL, all fall back to plain reads.
        return value is not null and not DBNull
               && Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// Runs a read of a table's insertable columns and returns the reader together
    /// with the command it belongs to.
    /// </summary>
    private static async Task<TableRead> OpenTableReaderAsync(
        SqlConnection connection,
        SqlTransaction? transaction,
        BackupTable table,
        DatabaseDumpOptions options,
        CancellationToken cancellationToken)
    {
        // Only insertable columns are selected, so every value read has a matching column in the
        // restore INSERT list.
        var columns = string.Join(", ", table.InsertableColumns
            .Select(column => SqlServerSchemaReader.Quote(column.Name)));

        var sql = $"SELECT {columns} FROM {table.QuotedName};";

        // A null transaction is allowed and leaves the command outside any transaction; the
        // timeout comes from the options.
        var command = new SqlCommand(sql, connection, transaction)
        {
            CommandTimeout = options.CommandTimeoutSeconds,
        };

        try
        {
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            return new TableRead(command, reader);
        }
        catch
        {
            // If execution fails, nothing else owns the command, so it is disposed here before the
            // exception is rethrown. On success, ownership moves to TableRead.
            await command.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Issues <c>BACKUP DATABASE … TO DISK</c> at <paramref name="target"/>.</summary>
    private async Task<Result> TryBackupAsync(
        SqlConnection connection,
        string target,
        bool compress,
        CancellationToken cancellationToken)
    {
        // INIT overwrites backup sets already in the target file instead of appending another, and
        // STATS = 10 asks the server for progress messages every ten percent.
        var options = compress
            ? "COPY_ONLY, INIT, COMPRESSION, STATS = 10"
            : "COPY_ONLY, INIT, STATS = 10";

        // COPY_ONLY so this never disturbs a differential/log-backup chain the DBA keeps.
        var sql = $"BACKUP DATABASE {SqlServerSchemaReader.Quote(connection.Database)} " +
                  $"TO DISK = @path WITH {options};";

        // A CommandTimeout of 0 means SqlClient waits without limit.
        await using var command = new SqlCommand(sql, connection)
        {
            // A full dump takes as long as the database takes to back up.
            CommandTimeout = 0,
        };

        // The file path goes in as a parameter rather than into the SQL text, while the database
        // name is spliced in through Quote.
        command.Parameters.Add(new SqlParameter("@path", SqlDbType.NVarChar, 400) { Value = target });

        try
        {
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }
        catch (SqlException ex)
        {
            // A SqlException is returned as a failure instead of thrown, which lets
            // BackupToDiskAsync decide whether to retry uncompressed.
            return Result.Failure(new Error("backup.native_failed", ex.Message));
        }
    }

    // ------------------------------------------------------------------
    // Script generation (INSERT statements).
    // ------------------------------------------------------------------

    private static async Task WriteScriptHeaderAsync(
        StreamWriter script,
        string databaseName,
        BackupSchemaSnapshot snapshot,
        IReadOnlyList<BackupTable> tables)
    {
        // The block comment documents the source database, UTC creation time and migration state.
        // It changes nothing when the script runs.
        await script.WriteLineAsync("/*").ConfigureAwait(false);
        await script.WriteLineAsync("    Zenvavel — data-only backup script").ConfigureAwait(false);
        await script.WriteLineAsync(FormattableString.Invariant($"    Source database : {databaseName}")).ConfigureAwait(false);
        await script.WriteLineAsync(FormattableString.Invariant($"    Created (UTC)   : {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}")).ConfigureAwait(false);

        // Each migration entry is deconstructed into a history table name and a migration value.
        foreach (var (table, migration) in snapshot.Migrations)
        {
            await script.WriteLineAsync(FormattableString.Invariant($"    Migration       : {table} -> {migration}")).ConfigureAwait(false);
        }

        await script.WriteLineAsync().ConfigureAwait(false);
        await script.WriteLineAsync("    This script restores DATA into an existing Zenvavel schema; it does not create").ConfigureAwait(false);
        await script.WriteLineAsync("    tables. Build the schema first (install Zenvavel, or apply its migrations), then").ConfigureAwait(false);
        await script.WriteLineAsync("    run this file. Foreign keys are disabled while it runs and re-checked at the end.").ConfigureAwait(false);
        await script.WriteLineAsync("*/").ConfigureAwait(false);
        await script.WriteLineAsync().ConfigureAwait(false);

        // NOCOUNT suppresses row-count messages, QUOTED_IDENTIFIER allows bracket- or
        // quote-delimited names, and XACT_ABORT makes a runtime error abort the batch. GO
        // separates batches for client tools such as sqlcmd or SSMS, not for the server itself.
        await script.WriteLineAsync("SET NOCOUNT ON;").ConfigureAwait(false);
        await script.WriteLineAsync("SET QUOTED_IDENTIFIER ON;").ConfigureAwait(false);
        await script.WriteLineAsync("SET XACT_ABORT ON;").ConfigureAwait(false);
        await script.WriteLineAsync("GO").ConfigureAwait(false);
        await script.WriteLineAsync().ConfigureAwait(false);

        foreach (var table in tables)
        {
            // NOCHECK CONSTRAINT ALL disables foreign-key and check constraints on the table, so
            // DELETEs and INSERTs are not blocked by rows in other selected tables.
            await script.WriteLineAsync($"ALTER TABLE {table.QuotedName} NOCHECK CONSTRAINT ALL;").ConfigureAwait(false);
        }

        await script.WriteLineAsync("GO").ConfigureAwait(false);
        await script.WriteLineAsync().ConfigureAwait(false);
    }

    private static async Task WriteScriptFooterAsync(StreamWriter script, IReadOnlyList<BackupTable> tables)
    {
        await script.WriteLineAsync().ConfigureAwait(false);
        foreach (var table in tables)
        {
            // WITH CHECK re-validates the existing rows as constraints are re-enabled, so they are
            // trusted again.
            await script.WriteLineAsync($"ALTER TABLE {table.QuotedName} WITH CHECK CHECK CONSTRAINT ALL;").ConfigureAwait(false);
        }

        await script.WriteLineAsync("GO").ConfigureAwait(false);
    }

    private static async Task<long> WriteTableScriptAsync(
        StreamWriter script,
        SqlConnection connection,
        SqlTransaction? transaction,
        BackupTable table,
        DatabaseDumpOptions options,
        CancellationToken cancellationToken)
    {
        // The INSERT column list comes from the same InsertableColumns the reader selects, so
        // value positions line up column by column.
        var columns = table.InsertableColumns;
        var columnList = string.Join(", ", columns.Select(column => SqlServerSchemaReader.Quote(column.Name)));

        await script.WriteLineAsync($"-- {table.FullName}").ConfigureAwait(false);
        // Each table is emptied before its rows are inserted, so running the script replaces the
        // data instead of appending duplicates.
        await script.WriteLineAsync($"DELETE FROM {table.QuotedName};").ConfigureAwait(false);
        if (table.HasIdentity)
        {
            // IDENTITY_INSERT lets the script insert the original identity values. SQL Server
            // allows it ON for only one table per session, which is why it is turned OFF after
            // each table.
            await script.WriteLineAsync($"SET IDENTITY_INSERT {table.QuotedName} ON;").ConfigureAwait(false);
        }

        long rows = 0;
        var batch = 0;
        var builder = new StringBuilder();
        // One array is reused for every row, since GetValues overwrites it each time.
        var values = new object[columns.Count];

        await using (var read = await OpenTableReaderAsync(connection, transaction, table, options, cancellationToken)
            .ConfigureAwait(false))
        {
            while (await read.Reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                read.Reader.GetValues(values);

                // The first row of a batch starts a new INSERT statement, and every later row is
                // appended to it after a comma.
                if (batch == 0)
                {
                    builder.Clear();
                    builder.Append(CultureInfo.InvariantCulture, $"INSERT INTO {table.QuotedName} ({columnList}) VALUES");
                }
                else
                {
                    builder.Append(',');
                }

                builder.AppendLine();
                builder.Append("    (");
                for (var index = 0; index < columns.Count; index++)
                {
                    if (index > 0) builder.Append(", ");
                    // Each value is rendered by the column's declared value type, not by its
                    // runtime type.
                    builder.Append(Literal(values[index], columns[index].ValueType));
                }
                builder.Append(')');

                rows++;
                batch++;

                // SQL Server caps a VALUES list at 1000 rows. A setting of 0 gives 1-row
                // statements, and 5000 becomes 1000. With a batch of 1000, 2500 rows produce
                // statements of 1000, 1000 and 500.
                if (batch >= Math.Clamp(options.ScriptBatchRows, 1, 1000))
                {
                    builder.Append(';');
                    await script.WriteLineAsync(builder.ToString()).ConfigureAwait(false);
                    batch = 0;
                }
            }
        }

        // Any partial batch left after the last row is closed here. An empty table gets only its
        // DELETE, its identity toggles and GO.
        if (batch > 0)
        {
            builder.Append(';');
            await script.WriteLineAsync(builder.ToString()).ConfigureAwait(false);
        }

        if (table.HasIdentity)
        {
            // The section ends with GO, so each table's statements run as their own batch.
            await script.WriteLineAsync($"SET IDENTITY_INSERT {table.QuotedName} OFF;").ConfigureAwait(false);
        }

        await script.WriteLineAsync("GO").ConfigureAwait(false);
        await script.WriteLineAsync().ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// Renders one column value as a SQL Server literal. Every value is produced with
    /// <see cref="CultureInfo.InvariantCulture"/> so the script is identical on a host
    /// whose culture groups digits or uses a different decimal separator, and so it
    /// restores the same way wherever it is run.
    /// </summary>
    private static string Literal(object? value, DumpValueType type)
    {
        // A database NULL arrives as DBNull and renders as NULL whatever the column type.
        if (value is null or DBNull)
        {
            return "NULL";
        }

        // The N prefix makes a Unicode literal, and each single quote is doubled. For example,
        // it's becomes N'it''s'.
        string Quoted(string text) => "N'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

        // Each cast assumes the reader returned the CLR type matching the column's declared value
        // type. A mismatch throws InvalidCastException, which the callers turn into a dump
        // failure.
        return type switch
        {
            DumpValueType.Boolean => (bool)value ? "1" : "0",
            DumpValueType.Byte => ((byte)value).ToString(CultureInfo.InvariantCulture),
            DumpValueType.Int16 => ((short)value).ToString(CultureInfo.InvariantCulture),
            DumpValueType.Int32 => ((int)value).ToString(CultureInfo.InvariantCulture),
            DumpValueType.Int64 => ((long)value).ToString(CultureInfo.InvariantCulture),
            DumpValueType.Decimal => ((decimal)value).ToString(CultureInfo.InvariantCulture),
            DumpValueType.Single => ((float)value).ToString("R", CultureInfo.InvariantCulture),
            DumpValueType.Double => ((double)value).ToString("R", CultureInfo.InvariantCulture),
            DumpValueType.String => Quoted((string)value),
            DumpValueType.DateTime => Quoted(((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture)),
            DumpValueType.DateTimeOffset => Quoted(((DateTimeOffset)value).ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture)),
            DumpValueType.TimeSpan => Quoted(((TimeSpan)value).ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture)),
            DumpValueType.Guid => Quoted(((Guid)value).ToString("D", CultureInfo.InvariantCulture)),
            DumpValueType.Binary => "0x" + Convert.ToHexString((byte[])value),

            // Any other kind of value is written as NULL rather than failing the
            // whole backup.
            _ => "NULL",
        };
    }

    /// <summary>
    /// An open reader together with the command it belongs to, disposed together so
    /// neither the statement nor the connection is left behind.
    /// </summary>
    private sealed record TableRead(
        [property: System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Reliability",
            "CA2213:DisposableFieldsShouldBeDisposed",
            Justification = "Disposed in DisposeAsync.")]
        SqlCommand Command,
        [property: System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Reliability",
            "CA2213:DisposableFieldsShouldBeDisposed",
            Justification = "Disposed in DisposeAsync.")]
        SqlDataReader Reader) : IAsyncDisposable
    {
        /// <summary>
        /// The reader is closed before its command is disposed, which frees the connection for the
        /// next table's reader.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Reader.DisposeAsync().ConfigureAwait(false);
            await Command.DisposeAsync().ConfigureAwait(false);
        }
    }
}
