/*
 * Reads SQL Server catalog views over one open connection to build a BackupSchemaSnapshot. The
 * snapshot holds each table's columns with mapped value types, approximate row counts and used
 * bytes, the tables targeted by foreign keys, the latest EF migration id per schema, and a list of
 * unsupported columns. ReadAsync fetches counts and sizes first because ReadTablesAsync attaches
 * them to each table as it is built. It then drops excluded schemas before looking up migrations.
 * Quote, OpenAsync and ExecuteAsync are standalone helpers that ReadAsync does not call.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Infrastructure.Backups.Database;

/// <summary>Reads the logical SQL Server schema and maps it to ExportObject v1.</summary>
public sealed class SqlServerSchemaReader
{
    /// <summary>
    /// MapValueType checks this set first, case-insensitively; these names would also reach the
    /// switch's default arm and return Unsupported.
    /// </summary>
    private static readonly HashSet<string> UnsupportedTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "sql_variant",
        "hierarchyid",
        "geography",
        "geometry"
    };

    /// <summary>
    /// Both options are read through Value on each ExcludedSchemas call rather than copied when the
    /// reader is constructed.
    /// </summary>
    private readonly IOptions<BackupOptions> backupOptions;
    private readonly IOptions<JobsOptions> jobsOptions;

    public SqlServerSchemaReader(
        IOptions<BackupOptions> backupOptions,
        IOptions<JobsOptions> jobsOptions)
    {
        this.backupOptions = backupOptions;
        this.jobsOptions = jobsOptions;
    }

    /// <summary>
    /// Doubles every closing bracket so the name cannot end the delimited identifier early, for
    /// example "a]b" becomes "[a]]b]"; throws on null, empty or whitespace input.
    /// </summary>
    public static string Quote(string identifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);
        return '[' + identifier.Replace("]", "]]", StringComparison.Ordinal) + ']';
    }

    public async Task<BackupSchemaSnapshot> ReadAsync(
        string connectionString,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        // Every query below runs in sequence on this one connection, which is disposed when
        // ReadAsync returns or throws.
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        var rowCounts = await ReadRowCountsAsync(connection, cancellationToken).ConfigureAwait(false);
        var byteCounts = await ReadDataSizesAsync(connection, cancellationToken).ConfigureAwait(false);
        var unsupported = new List<string>();
        var tables = await ReadTablesAsync(
                connection,
                rowCounts,
                byteCounts,
                unsupported,
                cancellationToken)
            .ConfigureAwait(false);
        // Filtering happens after the tables are read, so excluded schemas still cost catalog
        // reads but never reach the snapshot.
        var excluded = ExcludedSchemas();
        if (excluded.Count > 0)
        {
            tables.RemoveAll(table => excluded.Contains(table.Schema));
            // Unsupported entries have the form "schema.table.column (type)", so the text before
            // the first dot is the schema used for matching.
            unsupported.RemoveAll(column => excluded.Contains(column.Split('.', 2)[0]));
        }

        var referenced = await ReadReferencedTablesAsync(connection, cancellationToken).ConfigureAwait(false);
        // Runs after exclusion, so history tables in excluded schemas are never queried.
        var migrations = await ReadMigrationsAsync(connection, tables, cancellationToken).ConfigureAwait(false);

        return new BackupSchemaSnapshot(
            tables,
            referenced,
            migrations,
            unsupported);
    }

    /// <summary>
    /// Builds a case-insensitive set from the jobs schema name, when it is set, plus each non-blank
    /// configured entry, trimmed; a null configured list counts as empty.
    /// </summary>
    private HashSet<string> ExcludedSchemas()
    {
        var schemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(jobsOptions.Value.SchemaName))
        {
            schemas.Add(jobsOptions.Value.SchemaName);
        }

        foreach (var schema in backupOptions.Value.ExcludedSchemas ?? [])
        {
            if (!string.IsNullOrWhiteSpace(schema))
            {
                schemas.Add(schema.Trim());
            }
        }

        return schemas;
    }

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, so "NVARCHAR" maps to String. Any
    /// name not listed, such as a user-defined alias type name returned by the column query, maps
    /// to Unsupported.
    /// </summary>
    public static DumpValueType MapValueType(string sqlType, string schema, string table, string column)
    {
        if (UnsupportedTypes.Contains(sqlType))
        {
            return DumpValueType.Unsupported;
        }

        return sqlType.ToLowerInvariant() switch
        {
            "bit" => DumpValueType.Boolean,
            "tinyint" => DumpValueType.Byte,
            "smallint" => DumpValueType.Int16,
            "int" => DumpValueType.Int32,
            "bigint" => DumpValueType.Int64,
            "decimal" or "numeric" or "money" or "smallmoney" => DumpValueType.Decimal,
            "real" => DumpValueType.Single,
            "float" => DumpValueType.Double,
            "datetime" or "date" or "datetime2" or "smalldatetime" => DumpValueType.DateTime,
            "datetimeoffset" => DumpValueType.DateTimeOffset,
            "time" => DumpValueType.TimeSpan,
            "uniqueidentifier" => DumpValueType.Guid,
            "binary" or "image" or "rowversion" or "varbinary" or "timestamp" => DumpValueType.Binary,
            "xml" or "varchar" or "sysname" or "nvarchar" or "nchar" or "ntext" or "text" or "char"
                => DumpValueType.String,
            _ => DumpValueType.Unsupported
        };
    }

    /// <summary>
    /// Sums sys.partitions rows only for the heap (index_id 0) or clustered index (1), so
    /// nonclustered indexes do not count the same rows twice. Keys are "schema.table", and a null
    /// sum becomes 0.
    /// </summary>
    private static async Task<Dictionary<string, long>> ReadRowCountsAsync(
        SqlConnection connection,
        CancellationToken cancellationToken)
    {
        var counts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        const string sql = """
            SELECT s.name AS SchemaName, t.name AS TableName, SUM(p.rows) AS ApproximateRows
            FROM sys.tables AS t
            INNER JOIN sys.schemas AS s ON s.schema_id = t.schema_id
            INNER JOIN sys.partitions AS p ON p.object_id = t.object_id AND p.index_id IN (0, 1)
            WHERE t.is_ms_shipped = 0
            GROUP BY s.name, t.name;
            """;
        await using var command = new SqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            counts[reader.GetString(0) + '.' + reader.GetString(1)] = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
        }

        return counts;
    }

    /// <summary>
    /// Multiplies used pages by 8192-byte pages, so 10 used pages gives 81920 bytes. In-row and
    /// row-overflow units (types 1 and 3) join on hobt_id, and LOB units (type 2) join on
    /// partition_id.
    /// </summary>
    private static async Task<Dictionary<string, long>> ReadDataSizesAsync(
        SqlConnection connection,
        CancellationToken cancellationToken)
    {
        var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        const string sql = """
            SELECT s.name AS SchemaName, t.name AS TableName,
                   SUM(a.used_pages) * CAST(8192 AS bigint) AS UsedBytes
            FROM sys.tables AS t
            INNER JOIN sys.schemas AS s ON s.schema_id = t.schema_id
            INNER JOIN sys.partitions AS p ON p.object_id = t.object_id AND p.index_id IN (0, 1)
            INNER JOIN sys.allocation_units AS a
                ON (a.type IN (1, 3) AND a.container_id = p.hobt_id)
                OR (a.type = 2 AND a.container_id = p.partition_id)
            WHERE t.is_ms_shipped = 0
            GROUP BY s.name, t.name;
            """;
        try
        {
            await using var command = new SqlCommand(sql, connection);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                sizes[reader.GetString(0) + '.' + reader.GetString(1)] = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
            }
        }
        catch (SqlException)
        {
            // Managed/Azure users may lack VIEW SERVER STATE. Row-count progress remains usable.
        }

        return sizes;
    }

    /// <summary>
    /// Rows arrive ordered by schema, table and column_id, so all columns of a table are
    /// contiguous. A change in schema or table flushes the buffered columns as one BackupTable.
    /// Temporal history tables (temporal_type 1) are left out.
    /// </summary>
    private static async Task<List<BackupTable>> ReadTablesAsync(
        SqlConnection connection,
        Dictionary<string, long> rowCounts,
        Dictionary<string, long> byteCounts,
        List<string> unsupported,
        CancellationToken cancellationToken)
    {
        var tables = new List<BackupTable>();
        var columns = new List<BackupColumn>();
        var currentSchema = string.Empty;
        var currentTable = string.Empty;

        const string sql = """
            SELECT s.name AS SchemaName, t.name AS TableName, c.name AS ColumnName,
                   ty.name AS DataType, c.is_computed, c.is_identity, c.is_nullable,
                   CASE WHEN c.default_object_id <> 0 THEN 1 ELSE 0 END AS HasDefault
            FROM sys.tables AS t
            INNER JOIN sys.schemas AS s ON s.schema_id = t.schema_id
            INNER JOIN sys.columns AS c ON c.object_id = t.object_id
            INNER JOIN sys.types AS ty ON ty.user_type_id = c.user_type_id
            WHERE t.is_ms_shipped = 0 AND t.temporal_type <> 1
            ORDER BY s.name, t.name, c.column_id;
            """;
        await using var command = new SqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var schema = reader.GetString(0);
            var table = reader.GetString(1);
            if (!string.Equals(schema, currentSchema, StringComparison.Ordinal)
                || !string.Equals(table, currentTable, StringComparison.Ordinal))
            {
                // On the first row the current schema is still empty, so this call only clears the
                // empty buffer.
                AddTable(tables, columns, currentSchema, currentTable, rowCounts, byteCounts);
                currentSchema = schema;
                currentTable = table;
            }

            var column = reader.GetString(2);
            var sqlType = reader.GetString(3);
            // This is an exact, case-sensitive match against the name from sys.types.
            var generated = sqlType is "timestamp" or "rowversion";
            var valueType = MapValueType(sqlType, schema, table, column);
            // Computed columns of an unsupported type are not reported, but they are still added
            // to the table below with Unsupported as their value type.
            if (valueType == DumpValueType.Unsupported && !reader.GetBoolean(4))
            {
                unsupported.Add($"{schema}.{table}.{column} ({sqlType})");
            }

            columns.Add(new BackupColumn(
                column,
                sqlType,
                valueType,
                reader.GetBoolean(4),
                generated,
                reader.GetBoolean(5),
                reader.GetBoolean(6),
                reader.GetInt32(7) == 1));
        }

        // Flushes the last table, which no following row would otherwise trigger.
        AddTable(tables, columns, currentSchema, currentTable, rowCounts, byteCounts);
        return tables;
    }

    /// <summary>
    /// Collects "schema.table" keys for every table that is the target of at least one foreign key;
    /// DISTINCT and the set both remove repeats from multi-column or multiple keys.
    /// </summary>
    private static async Task<HashSet<string>> ReadReferencedTablesAsync(
        SqlConnection connection,
        CancellationToken cancellationToken)
    {
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        const string sql = """
            SELECT DISTINCT s.name AS SchemaName, t.name AS TableName
            FROM sys.foreign_keys AS fk
            INNER JOIN sys.tables AS t ON t.object_id = fk.referenced_object_id
            INNER JOIN sys.schemas AS s ON s.schema_id = t.schema_id;
            """;
        await using var command = new SqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            referenced.Add(reader.GetString(0) + '.' + reader.GetString(1));
        }

        return referenced;
    }

    /// <summary>
    /// Queries each table named __EFMigrationsHistory, matched case-insensitively, and keeps the
    /// highest MigrationId per schema. EF migration ids begin with a timestamp, so descending order
    /// yields the latest one.
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadMigrationsAsync(
        SqlConnection connection,
        IReadOnlyList<BackupTable> tables,
        CancellationToken cancellationToken)
    {
        var migrations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in tables.Where(candidate => string.Equals(
                     candidate.Name,
                     "__EFMigrationsHistory",
                     StringComparison.OrdinalIgnoreCase)))
        {
            var sql = $"SELECT TOP 1 [MigrationId] FROM {table.QuotedName} ORDER BY [MigrationId] DESC;";
            await using var command = new SqlCommand(sql, connection);
            var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // An empty history table returns null, which leaves that schema out of the result.
            if (value is string migration && !string.IsNullOrWhiteSpace(migration))
            {
                migrations[table.Schema] = migration;
            }
        }

        return migrations;
    }

    /// <summary>
    /// Skips the call when the buffer is empty or no schema is current yet, as on the first flush,
    /// and clears the buffer in every case so it can be reused for the next table.
    /// </summary>
    internal static void AddTable(
        List<BackupTable> tables,
        List<BackupColumn> columns,
        string schema,
        string table,
        Dictionary<string, long> rowCounts,
        Dictionary<string, long> byteCounts)
    {
        if (columns.Count == 0 || schema.Length == 0)
        {
            columns.Clear();
            return;
        }

        var key = schema + '.' + table;
        tables.Add(new BackupTable(
            schema,
            table,
            [.. columns],
            rowCounts.GetValueOrDefault(key),
            byteCounts.GetValueOrDefault(key)));
        columns.Clear();
    }

    /// <summary>
    /// Returns an open connection that the caller must dispose. If opening fails, the connection is
    /// disposed before the exception is rethrown.
    /// </summary>
    internal static async Task<SqlConnection> OpenAsync(
        string connectionString,
        CancellationToken cancellationToken)
    {
        var connection = new SqlConnection(connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Runs a non-query inside the given transaction. A timeout of 0 means no limit in SqlClient,
    /// and a negative value throws when assigned.
    /// </summary>
    internal static async Task ExecuteAsync(
        SqlConnection connection,
        string sql,
        SqlTransaction transaction,
        int timeoutSeconds,
        CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(sql, connection, transaction)
        {
            CommandType = CommandType.Text,
            CommandTimeout = timeoutSeconds
        };
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
