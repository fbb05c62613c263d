/*
 * Restores SQL Server databases in two ways: a native backup file is restored over a database
 * through a connection to master, and a dump stream has its tables loaded into an existing schema.
 * For dumps, PlanAsync and RestoreAsync share BuildPlan, which matches each dump table against a
 * schema snapshot from the schema reader and fails when tables, columns or required values cannot
 * be matched. RestoreAsync then disables constraints and triggers on the selected tables, clears
 * them in the snapshot's order, and bulk copies each table as the dump yields it. It re-enables
 * constraints with validation before committing. On failure it rolls back the optional single
 * transaction, or without one re-enables constraints table by table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Infrastructure.Backups.Database;

/// <summary>Restores a dump and a physical backup into an existing SQL Server database.</summary>
public sealed class SqlServerDatabaseRestorer(
    SqlServerSchemaReader schemaReader,
    ILogger<SqlServerDatabaseRestorer> logger)
{
    /// <summary>Restores a native <c>.bak</c> into its source database and prepares SQL dependent objects afterwards.</summary>
    public async Task<Result> RestoreNativeBackupAsync(
        string connectionString,
        string backupPath,
        IBackupProgress progress,
        CancellationToken cancellationToken)
    {
        // Null or blank arguments throw rather than returning a Result failure.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);
        ArgumentNullException.ThrowIfNull(progress);

        // The database to restore is taken from the connection string's Initial Catalog. If it is
        // blank, the method fails before any connection is opened.
        SqlConnectionStringBuilder source = new(connectionString);
        string databaseName = source.InitialCatalog;
        if (string.IsNullOrWhiteSpace(databaseName))
        {
            return Result.Failure(new Error("backup.restore_failed", "نام پایگاه‌داده در رشتهٔ اتصال مشخص نیست."));
        }

        // The work runs from master because the target database itself is replaced. Pooling is off
        // so that disposing this connection closes it instead of parking a session in a pool.
        SqlConnectionStringBuilder masterBuilder = new(connectionString)
        {
            InitialCatalog = "master",
            Pooling = false
        };
        // The database name goes into the statement text as a quoted identifier, because SQL
        // Server does not accept a database name as a parameter.
        string quoted = SqlServerSchemaReader.Quote(databaseName);
        // Records whether the database was switched to SINGLE_USER, so the finally block knows it
        // must switch it back.
        bool singleUser = false;
        SqlConnection? connection = null;
        try
        {
            // Clears this process's pooled connections, so no idle pooled session is left pointing
            // at the database that is about to be replaced.
            SqlConnection.ClearAllPools();
            connection = await SqlServerSchemaReader
                .OpenAsync(masterBuilder.ConnectionString, cancellationToken)
                .ConfigureAwait(false);

            progress.Report(BackupStage.Verifying, 20, "در حال خواندن فهرست فایل‌های نسخهٔ پشتیبان…");
            // The file list is read before the database goes to single-user mode. An empty list
            // means the restore keeps the file locations recorded in the backup.
            List<string> moves = await BuildMoveClausesAsync(connection, backupPath, databaseName, cancellationToken)
                .ConfigureAwait(false);

            progress.Report(BackupStage.Restoring, 40, "در حال بستن اتصال‌های پایگاه‌داده…");
            // ROLLBACK IMMEDIATE ends other sessions and rolls back their open transactions, which
            // gives RESTORE the exclusive access it needs.
            await SqlServerSchemaReader.ExecuteAsync(
                connection,
                $"ALTER DATABASE {quoted} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;",
                transaction: null,
                timeoutSeconds: 60,
                cancellationToken).ConfigureAwait(false);
            // Set only after the ALTER succeeded, so a failed switch is never undone.
            singleUser = true;

            progress.Report(BackupStage.Restoring, 55, "در حال اجرای RESTORE DATABASE…");
            // With two entries this becomes ", MOVE N'a' TO N'…', MOVE N'b' TO N'…'", appended
            // after REPLACE. With none, nothing is appended.
            string moveClause = moves.Count == 0 ? string.Empty : ", " + string.Join(", ", moves);
            // REPLACE lets the restore overwrite the existing database. A CommandTimeout of 0
            // removes the client time limit, and the backup path travels as a parameter.
            await using (SqlCommand command = new($"RESTORE DATABASE {quoted} FROM DISK = @path WITH REPLACE{moveClause};", connection)
            {
                CommandTimeout = 0
            })
            {
                command.Parameters.Add(new SqlParameter("@path", SqlDbType.NVarChar, 400) { Value = backupPath });
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            logger.LogWarning("Database {Database} was restored from a native backup.", databaseName);
            return Result.Success();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of being turned into a Result. The finally block
            // still returns the database to multi-user mode.
            throw;
        }
        catch (SqlException exception)
        {
            logger.LogError(exception, "The native database restore failed.");
            // Only SqlException becomes a failure Result. Any other exception type propagates
            // after the finally block runs.
            return Result.Failure(new Error("backup.restore_failed", "بازیابی نسخهٔ پشتیبان بومی ناموفق بود: " + exception.Message));
        }
        finally
        {
            if (connection is not null)
            {
                if (singleUser)
                {
                    try
                    {
                        // Uses CancellationToken.None so that a canceled restore still reaches the
                        // MULTI_USER step.
                        await SqlServerSchemaReader.ExecuteAsync(
                            connection,
                            $"ALTER DATABASE {quoted} SET MULTI_USER;",
                            transaction: null,
                            timeoutSeconds: 60,
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (SqlException exception)
                    {
                        // The error is only logged, so the method's own success or failure result
                        // stands.
                        logger.LogCritical(exception, "Database {Database} could not be returned to MULTI_USER; it is unreachable until an administrator runs ALTER DATABASE … SET MULTI_USER.", databaseName);
                    }
                }

                await connection.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Builds one MOVE clause per file in the backup. Each clause places the file in the instance's
    /// default data or log directory under a name derived from the target database. It returns an
    /// empty list when either default directory is unknown.
    /// </summary>
    private static async Task<List<string>> BuildMoveClausesAsync(SqlConnection connection, string backupPath, string databaseName, CancellationToken cancellationToken)
    {
        string? dataPath = null;
        string? logPath = null;
        await using (SqlCommand directory = new(
                         "SELECT CONVERT(nvarchar(400), SERVERPROPERTY('InstanceDefaultDataPath')), CONVERT(nvarchar(400), SERVERPROPERTY('InstanceDefaultLogPath'));",
                         connection))
        await using (SqlDataReader directoryRows = await directory.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            // No row from the server-property query means there are no directories to move files
            // to.
            if (!await directoryRows.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return [];
            }

            dataPath = directoryRows.IsDBNull(0) ? null : directoryRows.GetString(0);
            logPath = directoryRows.IsDBNull(1) ? null : directoryRows.GetString(1);
        }
        // If either path is missing, no file is moved, because a MOVE needs a destination for
        // every file.
        if (string.IsNullOrWhiteSpace(dataPath) || string.IsNullOrWhiteSpace(logPath))
        {
            return [];
        }

        List<string> moves = [];
        int dataFile = 0;
        SqlCommand fileList = new("RESTORE FILELISTONLY FROM DISK = @path;", connection)
        {
            CommandTimeout = 0
        };
        await using (fileList)
        {
            fileList.Parameters.Add(new SqlParameter("@path", SqlDbType.NVarChar, 400) { Value = backupPath });
            await using SqlDataReader rows = await fileList.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await rows.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string logicalName = rows.GetString(rows.GetOrdinal("LogicalName"));
                bool isLog = string.Equals(rows.GetString(rows.GetOrdinal("Type")), "L", StringComparison.OrdinalIgnoreCase);
                // The counter rises for every file row, data and log alike. For database Sales
                // with a data file then a log file, the names are Sales.mdf and then
                // Sales_log1.ldf. A third, data file would be named Sales2.mdf.
                string suffix = dataFile == 0 ? string.Empty : dataFile.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string fileName = isLog ? $"{databaseName}_log{suffix}.ldf" : $"{databaseName}{suffix}.mdf";
                // Single quotes are doubled so that the logical name and the path fit inside the
                // N'…' literals of the RESTORE text.
                moves.Add($"MOVE N'{logicalName.Replace("'", "''", StringComparison.Ordinal)}' TO N'{Path.Combine(isLog ? logPath : dataPath, fileName).Replace("'", "''", StringComparison.Ordinal)}'");
                dataFile++;
            }
        }

        return moves;
    }

    /// <summary>
    /// Builds a detailed restore plan. Rows are not streamed, so this is fast even for large dumps.
    /// </summary>
    public async Task<Result<DatabaseRestorePlan>> PlanAsync(
        Stream dump,
        string connectionString,
        DatabaseRestoreOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(dump);
        ArgumentNullException.ThrowIfNull(options);

        // An InvalidDataException from reading the dump maps to backup.corrupt. A SqlException
        // from reading the target schema maps to backup.target_unreachable.
        try
        {
            using ZenvavelDumpReader reader = ZenvavelDumpReader.Open(dump);
            BackupSchemaSnapshot snapshot = await schemaReader.ReadAsync(connectionString, cancellationToken)
                .ConfigureAwait(false);
            return BuildPlan(reader, snapshot, options);
        }
        catch (InvalidDataException exception)
        {
            return Result.Failure<DatabaseRestorePlan>(new Error("backup.corrupt", exception.Message));
        }
        catch (SqlException exception)
        {
            logger.LogError(exception, "The restore plan could not read the target database.");
            return Result.Failure<DatabaseRestorePlan>(new Error("backup.target_unreachable", "اتصال به پایگاه‌داده مقصد ممکن نشد: " + exception.Message));
        }
    }

    /// <summary>Restores the dump into the target database.</summary>
    public async Task<Result<DatabaseRestoreReport>> RestoreAsync(
        Stream dump,
        string connectionString,
        DatabaseRestoreOptions options,
        IBackupProgress progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(dump);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(progress);

        // Converts a 0–1 fraction into an integer percentage by truncation, so 0.069 reports 6.
        void ReportFraction(double fraction, string message) =>
            progress.Report(BackupStage.Restoring, (int)(fraction * 100), message);

        // Gives the share of span already covered after index of count items. For index 2 of 4
        // with span 0.08 this is 0.04. A count of zero yields 0 instead of dividing by zero.
        static double ProgressFraction(int index, int count, double span) =>
            count == 0 ? 0 : span * index / count;

        // Declared outside the try so that the catch and finally blocks can roll back, recover
        // constraints and dispose whatever was created.
        ZenvavelDumpReader? reader = null;
        SqlConnection? connection = null;
        SqlTransaction? transaction = null;
        List<BackupTable>? constrainedTables = null;
        // True only between disabling constraints and their successful re-validation. It drives
        // both constraint recovery and pool clearing.
        bool constraintsDisabled = false;
        try
        {
            reader = ZenvavelDumpReader.Open(dump);
            progress.Report(BackupStage.Restoring, 0, "در حال بررسی ساختار پایگاه‌داده مقصد…");

            BackupSchemaSnapshot snapshot = await schemaReader.ReadAsync(connectionString, cancellationToken)
                .ConfigureAwait(false);
            // The plan is rebuilt against the schema as it is at restore time, with the same
            // checks PlanAsync applies.
            Result<DatabaseRestorePlan> planResult = BuildPlan(reader, snapshot, options);
            if (!planResult.IsSuccess)
            {
                return Result.Failure<DatabaseRestoreReport>(planResult.Error);
            }

            DatabaseRestorePlan plan = planResult.Value!;
            List<DatabaseRestoreStep> selected = plan.Steps.Where(static step => step.Selected).ToList();
            if (selected.Count == 0)
            {
                // With nothing selected, the method succeeds with zero counts before any
                // connection is opened or any table is touched.
                return Result.Success(new DatabaseRestoreReport(0, 0, plan.Warnings) { SkippedTables = plan.SkippedTables });
            }

            List<BackupTable> targets = selected.Select(static step => step.Target).ToList();
            // Cascade targets must be cleared before their principals. The dump reader is strictly
            // sequential, so data is loaded in the order the dump was written; constraints stay off
            // until every table is loaded.
            Dictionary<string, DatabaseRestoreStep> stepsByTable = selected.ToDictionary(step => step.Source.FullName);
            // Only the selected targets are ordered and cleared; other tables keep their data.
            List<BackupTable> clearOrder = snapshot.OrderTables(targets, includeAllTables: false);

            // Assigned before any statement runs, so the recovery path knows which tables to
            // re-enable once disabling has happened.
            constrainedTables = targets;
            connection = await SqlServerSchemaReader.OpenAsync(connectionString, cancellationToken).ConfigureAwait(false);
            // Only a single-transaction restore wraps the work in a transaction. Otherwise each TRUNCATE, DELETE
            // and bulk batch commits as it runs, and a failure leaves the tables partly restored.
            transaction = options.UseSingleTransaction
                ? (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken).ConfigureAwait(false)
                : null;

            progress.Report(BackupStage.Restoring, 2, "در حال غیرفعال کردن محدودیت‌ها و تریگرها…");
            // Disabling comes before clearing, so DELETE and the bulk inserts run without triggers
            // or foreign key checks while tables are only partly filled.
            await SetConstraintsAsync(connection, transaction, constrainedTables, enable: false, options, cancellationToken).ConfigureAwait(false);
            constraintsDisabled = true;

            // The dump declares each table's row count only after its rows, so the percentage runs
            // by table while the rows restored so far are counted as they load (total unknown: 0).
            long restored = 0;

            int tableIndex = 0;
            foreach (BackupTable table in clearOrder)
            {
                // Clearing covers 2% to just under 10%. For example, the third of four tables
                // reports 0.02 + 0.04 = 0.06, which is 6%.
                ReportFraction(0.02 + ProgressFraction(tableIndex, clearOrder.Count, 0.08), $"در حال خالی کردن جدول {table.FullName}…");
                await ClearTableAsync(connection, transaction, table, snapshot, options, cancellationToken).ConfigureAwait(false);
                tableIndex++;
            }

            int copied = 0;
            // Tables arrive in dump order, and the loop ends when MoveNextTable returns null.
            while (reader.MoveNextTable() is { } data)
            {
                // A table left out of the selection is skipped; the next MoveNextTable drains it.
                if (!stepsByTable.TryGetValue(data.Table.FullName, out DatabaseRestoreStep? step))
                {
                    continue;
                }

                // Counts only selected tables, so both the percentage and the report's table count
                // ignore skipped ones.
                copied++;
                // Loading covers 12% to 92%. The first of five selected tables reports 12% before
                // it loads.
                ReportFraction(0.12 + ProgressFraction(copied - 1, selected.Count, 0.8),
                    $"در حال بارگذاری جدول {step.Target.FullName}…");

                // The table's data reader is disposed after its copy, before the dump advances to
                // the next table.
                using (data)
                {
                    long rows = await CopyTableAsync(connection, transaction, step, data, options, progress, cancellationToken)
                        .ConfigureAwait(false);
                    restored += rows;
                    // After the first of five tables this reports 12 + 80·1/5 = 28%. The
                    // multiplication uses long, and 0 marks the row total as unknown.
                    progress.Report(BackupStage.Restoring, 12 + (int)(80L * copied / selected.Count), string.Empty, restored, 0);
                }
            }

            // No SQL-dependency (schema script) step: the dump format (version 1, the only one the
            // writer makes and the reader accepts) has no schema section, so there is nothing to run.
            progress.Report(BackupStage.Restoring, -1, "در حال اعتبارسنجی محدودیت‌ها…");
            // WITH CHECK revalidates every existing row, so data that breaks a foreign key or
            // check constraint surfaces here as a SqlException. In a single transaction that rolls the
            // whole restore back.
            await SetConstraintsAsync(connection, transaction, constrainedTables, enable: true, options, cancellationToken).ConfigureAwait(false);
            // Cleared only after validation succeeds, so a validation failure still counts as
            // disabled on the recovery path.
            constraintsDisabled = false;

            // Without a single transaction, every statement has already committed, so there is
            // nothing to commit.
            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // The restored count is passed as both the done and the total value, marking the row
            // count as complete.
            progress.Report(BackupStage.Restoring, 100, "بازیابی پایگاه‌داده با موفقیت پایان یافت.",
                restored, restored);
            return Result.Success(new DatabaseRestoreReport(copied, restored, plan.Warnings) { SkippedTables = plan.SkippedTables });
        }
        catch (OperationCanceledException)
        {
            // Rolls back first. Recovery then acts only when there was no transaction to undo the
            // disabled constraints.
            await RollbackAsync(transaction).ConfigureAwait(false);
            await RecoverConstraintsAsync(connection, transaction, constrainedTables, constraintsDisabled, options, progress).ConfigureAwait(false);
            // The message depends on whether a rollback could restore the previous state or the
            // tables may be partly loaded.
            return Result.Failure<DatabaseRestoreReport>(new Error("backup.canceled", options.UseSingleTransaction
                ? "بازیابی لغو شد و پایگاه‌داده به حالت پیش از عملیات بازگشت."
                : "بازیابی لغو شد؛ جدول‌ها ممکن است تنها بخشی از داده را داشته باشند."));
        }
        catch (InvalidDataException exception)
        {
            // A row-count mismatch from CopyTableAsync arrives here. The transaction is rolled
            // back and the error is reported as backup.corrupt.
            await RollbackAsync(transaction).ConfigureAwait(false);
            return Result.Failure<DatabaseRestoreReport>(new Error("backup.corrupt", exception.Message));
        }
        catch (SqlException exception)
        {
            await RollbackAsync(transaction).ConfigureAwait(false);
            // Has an effect only without a transaction. In a single transaction the rollback already
            // undoes the NOCHECK and DISABLE statements.
            await RecoverConstraintsAsync(connection, transaction, constrainedTables, constraintsDisabled, options, progress).ConfigureAwait(false);
            logger.LogError(exception, "The database restore failed and was rolled back.");
            return Result.Failure<DatabaseRestoreReport>(new Error("backup.restore_failed", "بازیابی پایگاه‌داده ناموفق بود و تغییرات بازگردانده شد: " + exception.Message));
        }
        catch (Exception exception)
        {
            // Any other exception gets the same rollback, recovery and failure code as a
            // SqlException.
            await RollbackAsync(transaction).ConfigureAwait(false);
            await RecoverConstraintsAsync(connection, transaction, constrainedTables, constraintsDisabled, options, progress).ConfigureAwait(false);
            logger.LogError(exception, "The database restore failed and was rolled back.");
            return Result.Failure<DatabaseRestoreReport>(new Error("backup.restore_failed", "بازیابی پایگاه‌داده ناموفق بود و تغییرات بازگردانده شد: " + exception.Message));
        }
        finally
        {
            // The dump reader, the transaction and the connection are disposed on every path,
            // success included.
            reader?.Dispose();
            if (transaction is not null)
            {
                await transaction.DisposeAsync().ConfigureAwait(false);
            }

            if (connection is not null)
            {
                // On success constraintsDisabled is already false, so the pool is cleared only
                // after a failed single-transaction restore.
                if (constraintsDisabled && options.UseSingleTransaction)
                {
                    // The rollback restored the constraints that were present before the restore.
                    SqlConnection.ClearPool(connection);
                }
                await connection.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    // ------------------------------------------------------------------
    // Plan
    // ------------------------------------------------------------------

    private static Result<DatabaseRestorePlan> BuildPlan(ZenvavelDumpReader reader, BackupSchemaSnapshot snapshot, DatabaseRestoreOptions options)
    {
        // Blank entries are dropped and names are trimmed and compared case-insensitively. An
        // empty selection selects every table.
        HashSet<string> selection = options.Tables
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        List<DatabaseRestoreStep> steps = new(reader.Tables.Count);
        List<string> warnings = [];
        List<string> missingTables = [];
        List<string> missingColumns = [];
        List<string> unfillableColumns = [];
        List<string> skippedTables = [];

        // Appends to the lists it is given. These are the outer lists of the same names, so the
        // checks below see every selected table's problems together.
        void Compare(DumpTableInfo source, BackupTable target, List<string> missingColumns, List<string> unfillable, List<string> warnings)
        {
            // Case-insensitive lookup of the dump's columns, used to find target columns that the
            // dump does not supply.
            Dictionary<string, DumpColumnInfo> present = source.Columns.ToDictionary(column => column.Name, StringComparer.OrdinalIgnoreCase);
            foreach (DumpColumnInfo column in source.Columns)
            {
                BackupColumn? match = target.Columns.FirstOrDefault(candidate => string.Equals(candidate.Name, column.Name, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    missingColumns.Add(target.FullName + "." + column.Name);
                    continue;
                }

                // A type difference is only a warning; the column is still copied.
                if (match.ValueType != column.ValueType)
                {
                    warnings.Add($"نوع ستون «{target.FullName}.{column.Name}» با بسته یکسان نیست " +
                                 $"({column.ValueType} در بسته، {match.ValueType} در مقصد).");
                }
            }

            // Bulk copy maps only the dump's columns. A required insertable target column that the
            // dump lacks would therefore receive no value.
            foreach (BackupColumn col in target.InsertableColumns)
            {
                if (!present.ContainsKey(col.Name) && col.IsRequired)
                {
                    unfillable.Add(target.FullName + "." + col.Name);
                }
            }

            // A required column of an unsupported type cannot be filled even when the dump names
            // it. Rowversion columns are excluded from this check. The entry reads like "dbo.T.C
            // (sqltype)".
            foreach (BackupColumn column in target.Columns)
            {
                if (column.ValueType == DumpValueType.Unsupported && !column.IsRowVersion && column.IsRequired)
                {
                    unfillable.Add($"{target.FullName}.{column.Name} ({column.SqlType})");
                }
            }
        }
        foreach (DumpTableInfo source in reader.Tables)
        {
            // The schema map is keyed by the dump's schema. For example, mapping audit to archive
            // looks up archive.Orders for the dump table audit.Orders.
            string targetSchema = options.SchemaMap.TryGetValue(source.Schema, out string? mapped) ? mapped : source.Schema;
            string fullName = targetSchema + "." + source.Name;

            BackupTable? target = snapshot.Find(fullName);
            if (target is null)
            {
                // With SkipMissingTables the table only produces a warning. Otherwise it fails the
                // plan below.
                if (options.SkipMissingTables)
                {
                    skippedTables.Add(fullName);
                }
                else
                {
                    missingTables.Add(fullName);
                }
                continue;
            }

            // Matches either the full source name or the bare table name, so "Orders" selects a
            // table named Orders in every schema.
            bool isSelected = selection.Count == 0 || selection.Contains(source.FullName) || selection.Contains(source.Name);
            if (isSelected)
            {
                Compare(source, target, missingColumns, unfillableColumns, warnings);
            }

            // Unselected tables stay in the plan with Selected false, so callers can list them;
            // only their columns go unchecked.
            steps.Add(new DatabaseRestoreStep(source, target, isSelected));
        }

        // A mismatch is not repairable by choosing fewer tables, so it fails the whole plan.
        if (missingTables.Count > 0)
        {
            // Lists at most ten names and adds " و …" when there are more. The column checks below
            // follow the same rule.
            return Result.Failure<DatabaseRestorePlan>(new Error(
                "backup.schema_mismatch",
                "این جدول‌ها در پایگاه‌دادهٔ مقصد وجود ندارند: " + string.Join("، ", missingTables.Take(10))
                + (missingTables.Count > 10 ? " و …" : string.Empty)));
        }

        if (missingColumns.Count > 0)
        {
            return Result.Failure<DatabaseRestorePlan>(new Error(
                "backup.schema_mismatch",
                "این ستون‌ها در پایگاه‌دادهٔ مقصد وجود ندارند: " + string.Join("، ", missingColumns.Take(10))
                + (missingColumns.Count > 10 ? " و …" : string.Empty)));
        }

        if (unfillableColumns.Count > 0)
        {
            return Result.Failure<DatabaseRestorePlan>(new Error(
                "backup.schema_mismatch",
                "پایگاه‌دادهٔ مقصد ستون‌های اجباری‌ای دارد که در بستهٔ پشتیبان نیستند: " + string.Join("، ", unfillableColumns.Take(10))
                + (unfillableColumns.Count > 10 ? " و …" : string.Empty) + ". احتمالاً نسخهٔ سیستم مقصد جدیدتر از نسخه‌ای است که این پشتیبان از آن گرفته شده."));
        }

        // A warning is raised only when the target records a version for the same source and it
        // differs ordinally. A source the target lacks adds nothing.
        foreach ((string source, string version) in reader.Migrations)
        {
            string? current = snapshot.Migrations.GetValueOrDefault(source);
            if (current is not null && !string.Equals(current, version, StringComparison.Ordinal))
            {
                warnings.Add($"نسخهٔ ساختار «{source}» در بسته {version} است و در مقصد {current}. " +
                             "ساختار سازگار است اما نسخه‌ها یکی نیستند.");
            }
        }

        // The warning gives the full count but names at most six tables.
        if (skippedTables.Count > 0)
        {
            warnings.Add($"{skippedTables.Count:N0} جدول در بسته هست که پایگاه‌دادهٔ مقصد ندارد و رد شد: " +
                         string.Join("، ", skippedTables.Take(6)) + (skippedTables.Count > 6 ? " و …" : string.Empty));
        }

        // Skipped tables are carried on the plan so the final report can list them too.
        return Result.Success(new DatabaseRestorePlan(steps, warnings, reader.SourceLabel) { SkippedTables = skippedTables });
    }

    // ------------------------------------------------------------------
    // Writers
    // ------------------------------------------------------------------

    /// <summary>Empties one table with the cheapest legal statement for SQL Server.</summary>
    private static async Task ClearTableAsync(SqlConnection connection, SqlTransaction? transaction, BackupTable table, BackupSchemaSnapshot snapshot, DatabaseRestoreOptions options, CancellationToken cancellationToken)
    {
        // The snapshot decides whether TRUNCATE is allowed for this table. Otherwise the slower
        // DELETE is used, and it runs inside the transaction when one exists.
        string statement = snapshot.CanTruncate(table)
            ? $"TRUNCATE TABLE {table.QuotedName};"
            : $"DELETE FROM {table.QuotedName};";

        await SqlServerSchemaReader.ExecuteAsync(connection, statement, transaction, options.CommandTimeoutSeconds, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<long> CopyTableAsync(SqlConnection connection, SqlTransaction? transaction, DatabaseRestoreStep step, DumpTableDataReader data, DatabaseRestoreOptions options, IBackupProgress progress, CancellationToken cancellationToken)
    {
        // Identity values and NULLs are preserved as dumped; CHECK constraints stay deferred.
        // TABLOCK allows SQL Server minimal logging for the bulk path in a clean destination table.
        SqlBulkCopyOptions bulkOptions = SqlBulkCopyOptions.KeepIdentity
                                       | SqlBulkCopyOptions.TableLock
                                       | SqlBulkCopyOptions.KeepNulls;

        using SqlBulkCopy bulkCopy = new(connection, bulkOptions, transaction);
        bulkCopy.DestinationTableName = step.Target.QuotedName;
        // Keeps the batch size within 100 to 100,000, so 50 becomes 100 and 500,000 becomes
        // 100,000.
        bulkCopy.BatchSize = Math.Clamp(options.BatchSize, 100, 100_000);
        bulkCopy.BulkCopyTimeout = options.CommandTimeoutSeconds;
        // Streaming reads rows from the dump reader as they are sent, instead of buffering the
        // whole table.
        bulkCopy.EnableStreaming = true;
        // SqlRowsCopied fires every 2,000 rows and reports the running row count for this table.
        bulkCopy.NotifyAfter = 2000;
        bulkCopy.SqlRowsCopied += (_, args) => progress.ReportItem(args.RowsCopied, 0L, "جدول " + step.Target.FullName);

        // Every source column was verified to exist in the target, so columns are mapped by name.
        foreach (DumpColumnInfo source in step.Source.Columns)
        {
            // Target columns the dump lacks get no mapping. BuildPlan has already rejected any
            // such column that is required.
            bulkCopy.ColumnMappings.Add(source.Name, source.Name);
        }

        // The dump's table reader is the row source, so the copy stops where that reader's rows
        // end.
        await bulkCopy.WriteToServerAsync(data, cancellationToken).ConfigureAwait(false);

        // If the envelope promised N rows but a chunk stopped early, the copy "succeeds"
        // with a short table. That hides data loss, so it is a hard failure.
        data.Drain();
        // The declared count is compared only after draining, because the dump writes each table's
        // count after its rows.
        if (data.DeclaredRowCount != data.RowsRead)
        {
            throw new InvalidDataException(
                $"جدول «{step.Target.FullName}» در بسته {data.DeclaredRowCount:N0} ردیف اعلام کرده " +
                $"اما {data.RowsRead:N0} ردیف خوانده شد؛ بستهٔ پشتیبان ناقص است.");
        }

        // The rows read from the dump are returned as the restored count for this table.
        return data.RowsRead;
    }

    /// <summary>
    /// Runs two statements per table, each inside the transaction when one is given. Disabling
    /// turns off constraint checks first and then triggers.
    /// </summary>
    private static async Task SetConstraintsAsync(SqlConnection connection, SqlTransaction? transaction, IReadOnlyList<BackupTable> tables, bool enable, DatabaseRestoreOptions options, CancellationToken cancellationToken)
    {
        foreach (BackupTable table in tables)
        {
            // WITH CHECK CHECK CONSTRAINT ALL re-validates existing rows and marks the constraints
            // trusted. NOCHECK only stops checking.
            string foreignKeys = enable
                ? $"ALTER TABLE {table.QuotedName} WITH CHECK CHECK CONSTRAINT ALL;"
                : $"ALTER TABLE {table.QuotedName} NOCHECK CONSTRAINT ALL;";

            string triggers = enable
                ? $"ENABLE TRIGGER ALL ON {table.QuotedName};"
                : $"DISABLE TRIGGER ALL ON {table.QuotedName};";

            // When re-enabling, triggers go on first so the foreign keys are validated afterwards.
            string[] statements = enable ? [triggers, foreignKeys] : [foreignKeys, triggers];
            foreach (string statement in statements)
            {
                await SqlServerSchemaReader.ExecuteAsync(connection, statement, transaction, options.CommandTimeoutSeconds, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The best-effort counterpart of re-enabling in SetConstraintsAsync, used only on failure
    /// paths. It logs problems instead of throwing, so the original failure is what gets reported.
    /// </summary>
    private async Task RecoverConstraintsAsync(SqlConnection? connection, SqlTransaction? transaction, IReadOnlyList<BackupTable>? targets, bool constraintsDisabled, DatabaseRestoreOptions options, IBackupProgress progress)
    {
        // Returns when nothing was disabled, when a transaction exists whose rollback handles it,
        // or when no connection or table list was ever set up.
        if (!constraintsDisabled || transaction is not null || connection is null || targets is null)
        {
            return;
        }

        // Without a transaction nothing undoes the disabled constraints and triggers.
        // Re-enable them here so the failure path also leaves the destination in a consistent state.
        List<string> untrusted = [];
        foreach (BackupTable table in targets)
        {
            // Triggers go on first, then constraints with full validation, in the same order as
            // the success path.
            foreach (string statement in new[]
                     {
                         $"ENABLE TRIGGER ALL ON {table.QuotedName};",
                         $"ALTER TABLE {table.QuotedName} WITH CHECK CHECK CONSTRAINT ALL;"
                     })
            {
                bool failed = false;
                try
                {
                    // Uses CancellationToken.None so recovery still runs after the restore itself
                    // was canceled.
                    await SqlServerSchemaReader.ExecuteAsync(
                        connection, statement, transaction: null, options.CommandTimeoutSeconds, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (SqlException)
                {
                    failed = true;
                }

                // A failed trigger statement is swallowed. A failed validation falls back to
                // enabling the constraints without checking existing rows.
                if (failed && !statement.StartsWith("ENABLE TRIGGER", StringComparison.Ordinal))
                {
                    try
                    {
                        // Without WITH CHECK this re-enables checking for new rows but does not
                        // validate the current data.
                        await SqlServerSchemaReader.ExecuteAsync(
                            connection, $"ALTER TABLE {table.QuotedName} CHECK CONSTRAINT ALL;",
                            transaction: null, options.CommandTimeoutSeconds, CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (SqlException exception)
                    {
                        logger.LogCritical(exception, "Constraints on {Table} could not be re-enabled after a failed restore.", table.FullName);
                    }

                    // The table is listed as untrusted whether or not the fallback succeeded,
                    // because the validated form failed.
                    untrusted.Add(table.FullName);
                }
            }
        }

        if (untrusted.Count > 0)
        {
            logger.LogCritical(
                "The failed restore left {Count} tables with untrusted constraints: {Tables}.",
                untrusted.Count, string.Join(", ", untrusted));
            // Names at most ten tables in the user-facing log while giving the full count.
            progress.Log(
                $"محدودیت‌های {untrusted.Count:N0} جدول دوباره فعال شدند اما اعتبارسنجی نشدند " +
                "(دادهٔ فعلی آن‌ها را نقض می‌کند). این جدول‌ها نیاز به بررسی دارند: " +
                string.Join("، ", untrusted.Take(10)));
        }
    }

    private static async Task RollbackAsync(SqlTransaction? transaction)
    {
        // Without a transaction there is nothing to roll back.
        if (transaction is null)
        {
            return;
        }

        try
        {
            // Errors from a transaction that is already finished are swallowed, so the caller's
            // original exception is what gets reported.
            await transaction.RollbackAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SqlException or InvalidOperationException)
        {
            // The transaction may already have been rolled back by the server.
        }
    }
}
