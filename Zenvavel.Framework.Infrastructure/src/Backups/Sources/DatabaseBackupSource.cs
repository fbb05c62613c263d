/*
 * Exposes the site's SQL Server database to the backup pipeline: it checks reachability, estimates
 * size, lists tables for selection, captures, previews a restore and restores. Capture takes the
 * format from the request options and records it, the configured schema and any excluded log
 * tables as package metadata. It then either streams a logical dump (binary or SQL script) from
 * the dumper into one archive entry, or has the dumper write a native backup file to disk and
 * copies that file in. Restore reads the format and entry name back from that metadata, refuses
 * script packages, and either streams the dump into the restorer or stages the native file in a
 * work directory first. Each public method re-reads the connection string from configuration and
 * treats a missing value as unavailable.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Infrastructure.Backups.Database;
using Zenvavel.Framework.Infrastructure.Data;

namespace Zenvavel.Framework.Infrastructure.Backups.Sources;

/// <summary>
/// The site's SQL Server database, as a backup source. Capture writes a portable table dump, an SQL
/// script or a native server backup; restoring reads the format stored with the backup, so it never
/// depends on a current setting.
/// </summary>
public sealed class DatabaseBackupSource : IBackupSource
{
    private IConfiguration _configuration;
    private SqlServerSchemaReader _schemaReader;
    private SqlServerDatabaseDumper _dumper;
    private SqlServerDatabaseRestorer _restorer;
    private LocalBackupStore _store;
    private IOptions<BackupOptions> _backupOptions;
    private ILogger<DatabaseBackupSource> _logger;
    /// <summary>
    /// Archive entry names for each format; when a package's metadata has no entry key,
    /// DefaultEntry falls back to these names, so changing them affects how such packages are
    /// located.
    /// </summary>
    private const string DumpEntry = "database.pbd";
    private const string ScriptEntry = "database.sql";
    private const string NativeBackupEntry = "database.bak";
    /// <summary>
    /// Metadata keys written at capture and read back at restore; if a key cannot be found, reading
    /// falls back to defaults, e.g. a missing format parses as SqlCopy.
    /// </summary>
    private const string FormatKey = "format";
    private const string EntryKey = "entry";
    private const string DatabaseKey = "database";
    private const string SchemaKey = "schema";
    private const string RowsKey = "rows";
    private const string TablesKey = "tables";
    private const string ConsistentKey = "snapshotConsistent";
    private const string SkippedColumnsKey = "skippedColumns";
    private const string ExcludedLogsKey = "excludedLogTables";
    /// <summary>
    /// Only stores dependencies and builds the fixed descriptor; its Id reuses the same "database"
    /// string that also serves as the metadata key for the database name.
    /// </summary>
    public DatabaseBackupSource(IConfiguration configuration, SqlServerSchemaReader schemaReader, SqlServerDatabaseDumper dumper, SqlServerDatabaseRestorer restorer, LocalBackupStore store, IOptions<BackupOptions> backupOptions, ILogger<DatabaseBackupSource> logger)
    {
        _configuration = configuration;
        _schemaReader = schemaReader;
        _dumper = dumper;
        _restorer = restorer;
        _store = store;
        _backupOptions = backupOptions;
        _logger = logger;
        Descriptor = new BackupSourceDescriptor
        {
            Id = DatabaseKey,
            Title = "پایگاه‌داده",
            Description = "همهٔ محتوا، کاربران، تنظیمات و گزارش‌های سایت.",
            Icon = "bi-database",
            Order = 10,
            IncludedByDefault = true,
            IncludedInFull = true,
            Sensitive = true,
            RestoreRequiresRestart = true,
            SupportsItemSelection = true
        };
    }
    public BackupSourceDescriptor Descriptor { get; }
    /// <summary>
    /// Read from configuration on every access, so each operation sees the current value; a
    /// whitespace-only string counts as missing and yields null, which each public method turns
    /// into a failure, an Unknown estimate or an empty list.
    /// </summary>
    private string? ConnectionString
    {
        get
        {
            string? value = _configuration.GetConnectionString("zenvavel");
            if (value == null || string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            return value;
        }
    }
    /// <summary>
    /// Configured schema after ZenvavelSchema.Normalize; null means none is configured, in which
    /// case capture records no schema and BuildSchemaMap treats the target as dbo.
    /// </summary>
    private string? CustomSchema => ZenvavelSchema.Normalize(_configuration["Zenvavel:Database:Schema"]);
    /// <summary>
    /// Reachability alone: opens a connection and closes it again. Deliberately not a privilege probe.
    /// </summary>
    public async Task<Result> CheckAvailabilityAsync(CancellationToken cancellationToken)
    {
        string? connectionString = ConnectionString;
        if (connectionString == null)
        {
            return Result.Failure(new Error("backup.source_unavailable", "سایت به پایگاه‌داده متصل نیست."));
        }
        try
        {
            // The connection is disposed right after opening, so success only shows that the
            // server accepted the connection, not that the account may back up or restore.
            SqlConnection connection = await SqlServerSchemaReader.OpenAsync(connectionString, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                return Result.Success();
            }
            finally
            {
                if (connection != null)
                {
                    await connection.DisposeAsync();
                }
            }
        }
        catch (Exception exception) when (exception is SqlException || exception is InvalidOperationException)
        {
            return Result.Failure(new Error("backup.source_unavailable", "اتصال به پایگاه‌داده برقرار نشد: " + exception.Message));
        }
    }
    public async Task<BackupSourceEstimate> EstimateAsync(IReadOnlyDictionary<string, string?> options, CancellationToken cancellationToken)
    {
        string? connectionString = ConnectionString;
        if (connectionString == null)
        {
            return BackupSourceEstimate.Unknown;
        }
        try
        {
            // Applies the same table and excludeLogs option parsing as CaptureAsync to a fresh
            // schema snapshot, so the figures describe the tables a capture with these options
            // would select.
            IReadOnlyList<BackupTable> tables = SqlServerDatabaseDumper.SelectTables(await _schemaReader.ReadAsync(connectionString, cancellationToken).ConfigureAwait(continueOnCapturedContext: false), ReadTables(options), ExcludedTables(options));
            long rows = tables.Sum((BackupTable table) => table.EstimatedRows);
            long bytes = tables.Sum((BackupTable table) => table.EstimatedBytes);
            // The size is appended only when the snapshot reports bytes; e.g. 12 tables, 5,000
            // rows and 3,145,728 bytes read as 12 tables, about 5,000 rows, 3 MB.
            string summary = ((bytes > 0) ? $"{tables.Count:N0} جدول، حدود {rows:N0} ردیف، {FormatSize(bytes)}" : $"{tables.Count:N0} جدول، حدود {rows:N0} ردیف");
            IReadOnlyList<string> excludedTables = ExcludedTables(options);
            if (excludedTables.Count > 0)
            {
                summary += $" (بدون {excludedTables.Count:N0} جدول گزارش)";
            }
            // Without a byte figure, 512 bytes per row is used as the size: 5,000 rows give
            // 2,560,000 bytes.
            return new BackupSourceEstimate(rows, (bytes > 0) ? bytes : (rows * 512), summary);
        }
        catch (Exception exception) when (exception is SqlException || exception is NotSupportedException)
        {
            LoggerExtensions.LogWarning(_logger, exception, "The database estimate could not be produced.", Array.Empty<object>());
            return BackupSourceEstimate.Unknown;
        }
    }
    public async Task<IReadOnlyList<BackupSelectableItem>> GetSelectableItemsAsync(CancellationToken cancellationToken)
    {
        if (ConnectionString == null)
        {
            return Array.Empty<BackupSelectableItem>();
        }
        BackupSchemaSnapshot snapshot = await _schemaReader.ReadAsync(ConnectionString, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Uses an empty inclusion list and a null exclusion list, so log tables are offered here
        // even when a capture with excludeLogs would drop them.
        return [.. SqlServerDatabaseDumper.SelectTables(snapshot, Array.Empty<string>(), null).Select((BackupTable table) => new BackupSelectableItem(table.FullName, table.Name, table.Schema, table.EstimatedRows, true))];
    }
    public async Task<Result> CaptureAsync(IBackupWriteContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context, "context");
        string? connectionString = ConnectionString;
        if (connectionString == null)
        {
            return Result.Failure(new Error("backup.source_unavailable", "سایت به پایگاه‌داده متصل نیست."));
        }
        // An absent or unparsable format option falls back to SqlCopy through ReadFormat.
        DatabaseBackupFormat databaseBackupFormat = ReadFormat(context.Options);
        IReadOnlyList<string> excludedTables = ExcludedTables(context.Options);
        DatabaseDumpOptions databaseDumpOptions = new DatabaseDumpOptions
        {
            Tables = ReadTables(context.Options),
            ExcludedTables = excludedTables
        };
        // Format, schema and excluded tables are set before dispatch; RestoreAsync later reads the
        // format from this metadata, not from the current settings.
        context.SetMetadata(FormatKey, databaseBackupFormat.ToString());
        string? schema = CustomSchema;
        // The schema is recorded only when one is configured; if it is absent, BuildSchemaMap
        // later assumes the package came from dbo.
        if (schema != null)
        {
            context.SetMetadata(SchemaKey, schema);
        }
        if (excludedTables.Count > 0)
        {
            context.SetMetadata(ExcludedLogsKey, string.Join(", ", excludedTables));
        }
        // Native ignores table selection and exclusions; Script and every other value, including
        // SqlCopy, go through CaptureLogicalAsync with a different entry name and writer.
        return databaseBackupFormat switch
        {
            DatabaseBackupFormat.Script => await CaptureLogicalAsync(context, connectionString, databaseDumpOptions, ScriptEntry, script: true, cancellationToken).ConfigureAwait(continueOnCapturedContext: false),
            DatabaseBackupFormat.Native => await CaptureNativeAsync(context, connectionString, cancellationToken).ConfigureAwait(continueOnCapturedContext: false),
            _ => await CaptureLogicalAsync(context, connectionString, databaseDumpOptions, DumpEntry, script: false, cancellationToken).ConfigureAwait(continueOnCapturedContext: false),
        };
    }
    public async Task<Result> RestoreAsync(IBackupReadContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context, "context");
        string? connectionString = ConnectionString;
        if (connectionString == null)
        {
            return Result.Failure(new Error("backup.source_unavailable", "سایت به پایگاه‌داده متصل نیست."));
        }
        // Format and entry come from the package metadata rather than from the request options, so
        // a package is read the way it was written.
        DatabaseBackupFormat format = ReadFormat(context.Metadata);
        string entry = context.Metadata.GetValueOrDefault(EntryKey) ?? DefaultEntry(format);
        // This check runs before the format switch, so a script package with no entry reports
        // entry_missing rather than restore_unsupported.
        if (!context.HasEntry(entry))
        {
            return Result.Failure(new Error("backup.entry_missing", "دادهٔ پایگاه‌داده در این بستهٔ پشتیبان پیدا نشد."));
        }
        switch (format)
        {
            case DatabaseBackupFormat.Script:
                return Result.Failure(new Error("backup.restore_unsupported", "این پشتیبان به قالب اسکریپت SQL گرفته شده و فقط به‌صورت دستی (با SSMS یا ابزار هاست) قابل بازیابی است. برای بازیابی از پنل، قالب پیش‌فرض را انتخاب کنید."));
            case DatabaseBackupFormat.Native:
                return await RestoreNativeAsync(context, connectionString, entry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            default:
            {
                Stream stream = await context.OpenReadAsync(entry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                try
                {
                    // Defaults to SingleTransaction when the option is absent or unparsable; any
                    // other value turns single-transaction mode off, and only PerTable also logs
                    // the notice about partial failure.
                    DatabaseRestoreTransactionMode databaseRestoreTransactionMode = ReadTransactionMode(context.Options);
                    DatabaseRestoreOptions databaseRestoreOptions = new DatabaseRestoreOptions
                    {
                        Tables = ReadTables(context.Options),
                        SchemaMap = BuildSchemaMap(context.Metadata),
                        UseSingleTransaction = (databaseRestoreTransactionMode == DatabaseRestoreTransactionMode.SingleTransaction)
                    };
                    if (databaseRestoreTransactionMode == DatabaseRestoreTransactionMode.PerTable)
                    {
                        context.Progress.Log("بازیابی در حالت «هر جدول جداگانه» اجرا می‌شود: فضای لاگ کمتری لازم است، اما شکست وسط کار با برگشت خودکار جبران نمی‌شود.");
                    }
                    Result<DatabaseRestoreReport> result = await _restorer.RestoreAsync(stream, connectionString, databaseRestoreOptions, context.Progress, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    if (result.IsFailure)
                    {
                        return Result.Failure(result.Error);
                    }
                    // Warnings are only logged to progress; a restore with warnings still returns
                    // success.
                    foreach (string warning in result.Value.Warnings)
                    {
                        context.Progress.Log("هشدار: " + warning);
                    }
                    context.Progress.Log($"{result.Value.TableCount:N0} جدول و {result.Value.RowCount:N0} ردیف بازیابی شد.");
                    return Result.Success();
                }
                finally
                {
                    // The entry stream is disposed only after the restorer has finished reading
                    // it, whether it succeeds or throws.
                    if (stream != null)
                    {
                        await stream.DisposeAsync();
                    }
                }
            }
        }
    }
    public async Task<Result<DatabaseRestorePlan>> PlanRestoreAsync(IBackupReadContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context, "context");
        string? connectionString = ConnectionString;
        if (connectionString == null)
        {
            return Result.Failure<DatabaseRestorePlan>(new Error("backup.source_unavailable", "سایت به پایگاه‌داده متصل نیست."));
        }
        // Only SqlCopy packages can be planned; a package whose metadata has no format parses as
        // SqlCopy and is planned too.
        if (ReadFormat(context.Metadata) != DatabaseBackupFormat.SqlCopy)
        {
            return Result.Failure<DatabaseRestorePlan>(new Error("backup.plan_unavailable", "پیش‌بررسی فقط برای قالب پیش‌فرض پشتیبان در دسترس است."));
        }
        string entry = context.Metadata.GetValueOrDefault(EntryKey) ?? DumpEntry;
        Stream stream = await context.OpenReadAsync(entry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            // The plan receives only the schema map; table selection and transaction mode from the
            // request options are not passed.
            return await _restorer.PlanAsync(stream, connectionString, new DatabaseRestoreOptions
            {
                SchemaMap = BuildSchemaMap(context.Metadata)
            }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            if (stream != null)
            {
                await stream.DisposeAsync();
            }
        }
    }
    private async Task<Result> CaptureLogicalAsync(IBackupWriteContext context, string connectionString, DatabaseDumpOptions options, string entry, bool script, CancellationToken cancellationToken)
    {
        // The entry is opened before dumping and the dumper writes straight into it; finally
        // disposes it whatever the outcome.
        Stream stream = await context.OpenWriteAsync(entry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            Result<DatabaseDumpReport> result = (script ? (await _dumper.DumpScriptAsync(connectionString, stream, options, context.Progress, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)) : (await _dumper.DumpAsync(connectionString, stream, options, context.Progress, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)));
            // On failure no entry, row count, table count or database metadata is set.
            if (result.IsFailure)
            {
                return Result.Failure(result.Error);
            }
            DatabaseDumpReport report = result.Value;
            // The item count for a logical dump is the total row count.
            context.SetItemCount(report.RowCount);
            context.SetMetadata(EntryKey, entry);
            context.SetMetadata(DatabaseKey, report.DatabaseName);
            context.SetMetadata(RowsKey, report.RowCount.ToString(CultureInfo.InvariantCulture));
            context.SetMetadata(TablesKey, report.TableCount.ToString(CultureInfo.InvariantCulture));
            context.SetMetadata(ConsistentKey, report.SnapshotConsistent ? "true" : "false");
            // Each reported migration gets its own key, "migration." followed by its name, with
            // its version as the value.
            foreach ((string name, string version) in report.Migrations)
            {
                context.SetMetadata("migration." + name, version);
            }
            // False means each table is consistent on its own but the tables were not read at one
            // moment; this is logged and also stored as "false".
            if (!report.SnapshotConsistent)
            {
                context.Progress.Log("این پایگاه‌داده از snapshot isolation پشتیبانی نمی‌کند؛ پشتیبان در سطح هر جدول سازگار است اما یک لحظهٔ واحد از کل پایگاه‌داده نیست.");
            }
            if (report.UnsupportedColumns.Count > 0)
            {
                context.SetMetadata(SkippedColumnsKey, string.Join(", ", report.UnsupportedColumns));
                // Progress shows at most 10 column names and appends an ellipsis when more exist;
                // e.g. 14 columns list the first 10 plus " و …", while metadata and the logger get
                // the full list.
                context.Progress.Log(string.Concat($"{report.UnsupportedColumns.Count:N0} ستون با نوع دادهٔ غیرقابل‌حمل در بسته ذخیره نشد: ", string.Join("، ", report.UnsupportedColumns.Take(10)), (report.UnsupportedColumns.Count > 10) ? " و …" : string.Empty));
                LoggerExtensions.LogWarning(_logger, "The database dump excluded {Count} columns with no portable encoding: {Columns}.", new object[2]
                {
                    report.UnsupportedColumns.Count,
                    string.Join(", ", report.UnsupportedColumns)
                });
            }
            return Result.Success();
        }
        finally
        {
            if (stream != null)
            {
                await stream.DisposeAsync();
            }
        }
    }
    private async Task<Result> CaptureNativeAsync(IBackupWriteContext context, string connectionString, CancellationToken cancellationToken)
    {
        // The dumper writes the file under the store's work path; on failure no path is returned,
        // so nothing is deleted here.
        string tempDirectory = Path.Combine(_store.WorkPath, "sqlserver");
        Result<string> produced = await _dumper.BackupToDiskAsync(connectionString, tempDirectory, context.Progress, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (produced.IsFailure)
        {
            return Result.Failure(produced.Error);
        }
        try
        {
            // The file is copied into the package and then deleted in finally whether adding
            // succeeded or not; a failed delete is only logged and does not change the result.
            await context.AddFileAsync(NativeBackupEntry, produced.Value, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            context.SetMetadata(EntryKey, NativeBackupEntry);
            // The database name is the produced file's name without extension, so it follows
            // however BackupToDiskAsync names that file.
            context.SetMetadata(DatabaseKey, Path.GetFileNameWithoutExtension(produced.Value));
            // A native backup counts as a single item.
            context.SetItemCount(1L);
            return Result.Success();
        }
        finally
        {
            try
            {
                File.Delete(produced.Value);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                LoggerExtensions.LogWarning(_logger, "The temporary native backup file could not be deleted: {Error}", new object[1] { exception.Message });
            }
        }
    }
    private async Task<Result> RestoreNativeAsync(IBackupReadContext context, string connectionString, string entry, CancellationToken cancellationToken)
    {
        string directory = Path.Combine(_store.WorkPath, "sqlserver-restore");
        Directory.CreateDirectory(directory);
        // A fresh version 7 GUID per restore gives each staged file its own name, so concurrent
        // restores do not overwrite each other's files.
        string target = Path.Combine(directory, $"restore-{Guid.CreateVersion7():N}.bak");
        try
        {
            context.Progress.Report(BackupStage.Uploading, 10, "در حال آماده‌سازی فایل نسخهٔ پشتیبان…");
            Stream source = await context.OpenReadAsync(entry, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                // 128 KB buffer with exclusive write access; the destination is disposed before
                // the restorer runs, so the file is fully written and unlocked when SQL Server
                // reads it.
                FileStream destination = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 131072, useAsync: true);
                try
                {
                    await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                finally
                {
                    if (destination != null)
                    {
                        await destination.DisposeAsync();
                    }
                }
            }
            finally
            {
                if (source != null)
                {
                    await source.DisposeAsync();
                }
            }
            // The restorer works from the staged path; finally deletes the staged file whatever
            // the result, logging rather than throwing if deletion fails.
            return await _restorer.RestoreNativeBackupAsync(connectionString, target, context.Progress, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            try
            {
                File.Delete(target);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                LoggerExtensions.LogWarning(_logger, "The staged native backup could not be deleted: {Error}", new object[1] { exception.Message });
            }
        }
    }
    /// <summary>
    /// Mirrors the entry names capture uses; any format other than Script or Native maps to the
    /// dump entry.
    /// </summary>
    private static string DefaultEntry(DatabaseBackupFormat format) => format switch
    {
        DatabaseBackupFormat.Script => ScriptEntry, 
        DatabaseBackupFormat.Native => NativeBackupEntry, 
        _ => DumpEntry, 
    };
    /// <summary>
    /// Case-insensitive parse; a missing key or unparsable text yields SqlCopy, and Enum.TryParse
    /// also accepts numeric strings.
    /// </summary>
    private static DatabaseBackupFormat ReadFormat(IReadOnlyDictionary<string, string?> values)
    {
        if (!values.TryGetValue(FormatKey, out var value) || !Enum.TryParse<DatabaseBackupFormat>(value, ignoreCase: true, out var result))
        {
            return DatabaseBackupFormat.SqlCopy;
        }
        return result;
    }
    /// <summary>
    /// Reads the comma-separated "tables" value, trimming names and dropping empties: " a, ,b "
    /// gives [a, b]; a missing or blank value gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadTables(IReadOnlyDictionary<string, string?> values)
    {
        if (!values.TryGetValue("tables", out var value) || string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }
        return [.. value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
    }
    /// <summary>
    /// Only an excludeLogs value that bool.TryParse reads as true (e.g. "true" or "True") enables
    /// exclusion; the list is then the configured LogTables, or empty if that is null.
    /// </summary>
    private IReadOnlyList<string> ExcludedTables(IReadOnlyDictionary<string, string?> values)
    {
        if (!values.TryGetValue("excludeLogs", out var value) || !bool.TryParse(value, out var result) || !result)
        {
            return Array.Empty<string>();
        }
        return _backupOptions.Value.LogTables ?? Array.Empty<string>();
    }
    /// <summary>
    /// Binary units with at most one decimal: 1,536 bytes give 1.5 kilobytes, 1,048,576 give 1
    /// megabyte, and anything under 1,024 is shown in bytes.
    /// </summary>
    private static string FormatSize(long bytes) => ((bytes >= 1048576) ? ((bytes >= 1073741824) ? $"{bytes / 1073741824.0:0.#} گیگابایت" : $"{bytes / 1048576.0:0.#} مگابایت") : ((bytes >= 1024) ? $"{bytes / 1024.0:0.#} کیلوبایت" : $"{bytes} بایت"));
    private static DatabaseRestoreTransactionMode ReadTransactionMode(IReadOnlyDictionary<string, string?> values)
    {
        if (!values.TryGetValue("restoreTransaction", out var value) || !Enum.TryParse<DatabaseRestoreTransactionMode>(value, ignoreCase: true, out var result))
        {
            return DatabaseRestoreTransactionMode.SingleTransaction;
        }
        return result;
    }
    /// <summary>
    /// Maps the captured schema to the configured one only when they differ case-insensitively;
    /// e.g. a package captured from "site" with no schema configured gives {site → dbo}, and equal
    /// schemas give an empty map.
    /// </summary>
    private Dictionary<string, string>? BuildSchemaMap(IReadOnlyDictionary<string, string?> metadata)
    {
        Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string sourceSchema = metadata.GetValueOrDefault(SchemaKey) ?? "dbo";
        string targetSchema = CustomSchema ?? "dbo";
        if (!string.Equals(sourceSchema, targetSchema, StringComparison.OrdinalIgnoreCase))
        {
            dictionary[sourceSchema] = targetSchema;
        }
        return dictionary;
    }
}
