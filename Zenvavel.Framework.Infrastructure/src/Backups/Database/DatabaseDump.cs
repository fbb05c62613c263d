using System.Text;

using Microsoft.Data.SqlClient;

namespace Zenvavel.Framework.Infrastructure.Backups.Database;

/// <summary>Knobs of a database dump; the zero state is "everything, defaults".</summary>
public sealed record DatabaseDumpOptions
{
    /// <summary>Only these tables (schema-qualified) are dumped; empty means all.</summary>
    public IReadOnlyList<string> Tables { get; init; } = [];

    /// <summary>Tables (schema-qualified) left out even when matched otherwise.</summary>
    public IReadOnlyList<string> ExcludedTables { get; init; } = [];

    /// <summary>Seconds each statement may run.</summary>
    public int CommandTimeoutSeconds { get; init; }

    /// <summary>
    /// The script format emits rows in multi-row <c>VALUES</c> statements of this
    /// many rows.
    /// </summary>
    public int ScriptBatchRows { get; init; } = 200;
}

/// <summary>What a dump run produced.</summary>
/// <param name="DatabaseName">The database that was dumped.</param>
/// <param name="TableCount">Tables written.</param>
/// <param name="RowCount">Rows written across all tables.</param>
/// <param name="Migrations">The applied EF Core migrations at dump time.</param>
/// <param name="SnapshotConsistent">Whether every SELECT ran in one snapshot transaction.</param>
/// <param name="UnsupportedColumns">Schema-qualified <c>Table.Column</c> the dump cannot carry.</param>
public sealed record DatabaseDumpReport(
    string DatabaseName,
    int TableCount,
    long RowCount,
    IReadOnlyDictionary<string, string> Migrations,
    bool SnapshotConsistent,
    IReadOnlyList<string> UnsupportedColumns);

/// <summary>
/// Writes the body of <c>database.dump</c>. Tables are written in order, each a
/// run of marked rows closed by an end-of-table marker and the table's row count.
/// </summary>
public sealed class ZenvavelDumpWriter : IAsyncDisposable
{
    /// <summary>The first four bytes of <c>database.dump</c>.</summary>
    public static readonly byte[] Magic = [.. "PBD1"u8.ToArray()];

    /// <summary>The body format self-version.</summary>
    public const byte FormatVersion = 1;

    private readonly BinaryWriter _writer;
    private readonly IReadOnlyList<BackupTable> _tables;
    private int _cursor;
    private bool _disposed;

    /// <summary>
    /// A fresh writer prepared for <paramref name="output"/>: the magic, the format
    /// version, the source label and the migrations table followed by the full table
    /// directory ride the header, so the reader rebuilds the column layout (identity
    /// flags included) before the first table arrives.
    /// </summary>
    /// <param name="output">The stream the dump is written to; it is left open on dispose.</param>
    /// <param name="sourceLabel">The database name the dump was taken from.</param>
    /// <param name="migrations">Applied EF Core migration name → product version.</param>
    /// <param name="tables">The planned tables in dump order.</param>
    public ZenvavelDumpWriter(
        Stream output,
        string sourceLabel,
        IReadOnlyDictionary<string, string> migrations,
        IReadOnlyList<BackupTable> tables)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(migrations);
        ArgumentNullException.ThrowIfNull(tables);

        _tables = tables;
        // leaveOpen keeps the caller's stream open after this writer is disposed, and UTF-8
        // applies to every length-prefixed string.
        _writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);

        _writer.Write(Magic);
        _writer.Write(FormatVersion);
        // BinaryWriter.Write(string) throws on null, so a missing label is written as empty.
        _writer.Write(sourceLabel ?? string.Empty);

        _writer.Write(migrations.Count);
        foreach (var (migration, product) in migrations)
        {
            _writer.Write(migration);
            _writer.Write(product);
        }

        _writer.Write(tables.Count);
        foreach (var table in tables)
        {
            var columns = table.InsertableColumns;
            _writer.Write(table.Schema);
            _writer.Write(table.Name);
            _writer.Write(columns.Count);
            foreach (var column in columns)
            {
                _writer.Write(column.Name);
                // The value type goes out as one byte, so its enum values must fit in a byte and
                // keep their numbers for readers.
                _writer.Write((byte)column.ValueType);
                _writer.Write(column.IsIdentity);
            }
        }
    }

    /// <summary>The table a <see cref="WriteNextTableAsync"/> call must match, or <c>null</c> when all are written.</summary>
    public BackupTable? Next => _cursor < _tables.Count ? _tables[_cursor] : null;

    /// <summary>
    /// Writes every row <paramref name="reader"/> yields for the <see cref="Next"/>
    /// table, then the table's end-of-table marker and row count. Rows stream without
    /// buffering the whole table.
    /// </summary>
    /// <param name="reader">An open reader whose columns are the table's <see cref="BackupTable.InsertableColumns"/>.</param>
    /// <param name="progress">Called with the rolling per-table row count; optional.</param>
    /// <param name="cancellationToken">Cancels the run; the stream is abandoned mid-table.</param>
    /// <returns>The rows written for this table.</returns>
    /// <exception cref="InvalidOperationException">
    /// Every planned table is already written, or the reader does not match the column
    /// count planned for this table.
    /// </exception>
    public async Task<long> WriteNextTableAsync(
        SqlDataReader reader, Action<long>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ObjectDisposedException.ThrowIf(_disposed, this);

        var table = Next
            ?? throw new InvalidOperationException("Every table in the dump directory has been written.");
        var columns = table.InsertableColumns;

        // This is checked before any row byte is written, so a mismatched reader leaves nothing of
        // this table in the stream.
        if (reader.FieldCount != columns.Count)
        {
            throw new InvalidOperationException(
                $"The reader for {table.FullName} has {reader.FieldCount} columns; the directory declares {columns.Count}.");
        }

        long rows = 0;
        var values = new object[columns.Count];
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            reader.GetValues(values);
            // A 1 byte opens each row, and the 0 byte written after the loop closes the table, so
            // the reader can loop on this marker without knowing the row count in advance.
            _writer.Write((byte)1);
            for (var column = 0; column < columns.Count; column++)
            {
                WriteValue(_writer, columns[column].ValueType, values[column], table, columns[column]);
            }

            // The mask fires on every 1024th row (1024, 2048, …), so progress and cancellation are
            // checked once per 1024 rows rather than per row.
            if ((++rows & 1023) == 0)
            {
                progress?.Invoke(rows);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        _writer.Write((byte)0);
        _writer.Write(rows);
        // Each finished table is flushed before the cursor moves on.
        _writer.Flush();
        // The cursor advances only after the end marker, so a throw mid-table leaves Next
        // unchanged.
        _cursor++;
        // The last call reports the exact total, which the 1024-row checkpoints miss whenever the
        // count is not a multiple of 1024.
        progress?.Invoke(rows);
        return rows;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so a repeated dispose returns at once.
        _disposed = true;
        _writer.Flush();
        await Task.CompletedTask.ConfigureAwait(false);
        _writer.Dispose();
    }

    private static void WriteValue(
        BinaryWriter writer, DumpValueType type, object? value, BackupTable table, BackupColumn column)
    {
        // Null and DBNull both become a single 0 byte with no payload; any other value gets a 1
        // byte and then its payload.
        if (value is null or DBNull)
        {
            writer.Write((byte)0);
            return;
        }

        writer.Write((byte)1);
        switch (type)
        {
            case DumpValueType.Boolean:
                // Each unboxing cast requires the reader's CLR type to match the planned value
                // type exactly; an int boxed for an Int64 column throws InvalidCastException.
                writer.Write((bool)value);
                break;

            case DumpValueType.Byte:
                writer.Write((byte)value);
                break;

            case DumpValueType.Int16:
                writer.Write((short)value);
                break;

            case DumpValueType.Int32:
                writer.Write((int)value);
                break;

            case DumpValueType.Int64:
                writer.Write((long)value);
                break;

            case DumpValueType.Decimal:
                writer.Write((decimal)value);
                break;

            case DumpValueType.Single:
                writer.Write((float)value);
                break;

            case DumpValueType.Double:
                writer.Write((double)value);
                break;

            case DumpValueType.String:
                writer.Write((string)value);
                break;

            case DumpValueType.DateTime:
                var dateTime = (DateTime)value;
                writer.Write(dateTime.Ticks);
                // The Kind byte keeps Utc, Local and Unspecified apart, since the ticks alone do
                // not.
                writer.Write((byte)dateTime.Kind);
                break;

            case DumpValueType.DateTimeOffset:
                var offset = (DateTimeOffset)value;
                writer.Write(offset.DateTime.Ticks);
                // This stores the wall-clock ticks and the offset in whole minutes; 12:00 at
                // +03:30 is written as the ticks of 12:00 and 210.
                writer.Write((short)offset.Offset.TotalMinutes);
                break;

            case DumpValueType.TimeSpan:
                writer.Write(((TimeSpan)value).Ticks);
                break;

            case DumpValueType.Guid:
                // Guid.ToByteArray always yields 16 bytes, with the first three fields
                // little-endian, so the reader needs no length prefix.
                writer.Write(((Guid)value).ToByteArray());
                break;

            case DumpValueType.Binary:
                var bytes = (byte[])value;
                // The Int32 length prefix comes first so the reader knows how many raw bytes to
                // take.
                writer.Write(bytes.Length);
                writer.Write(bytes);
                break;

            default:
                throw new NotSupportedException(
                    $"مقدار ستون «{table.FullName}.{column.Name}» قابل ذخیره در بستهٔ پشتیبان نیست.");
        }
    }
}
