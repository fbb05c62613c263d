using System.Data;
using System.Data.Common;

namespace Zenvavel.Framework.Infrastructure.Backups.Database;

/// <summary>Reads a dump written by <see cref="ZenvavelDumpWriter"/>.</summary>
/// <remarks>
/// <para>
/// Strictly sequential: the stream has no offsets, so a table must be read to its end - or
/// <see cref="MoveNextTable"/> called again, which drains it - before the next one. That is
/// the same single pass a restore makes, and it is what lets a database far larger than
/// memory be restored without buffering any of it.
/// </para>
/// </remarks>
public sealed class ZenvavelDumpReader : IDisposable
{
    private readonly BinaryReader _reader;
    private int _cursor;
    private DumpTableDataReader? _current;
    private bool _disposed;

    private ZenvavelDumpReader(
        BinaryReader reader,
        string sourceLabel,
        IReadOnlyDictionary<string, string> migrations,
        IReadOnlyList<DumpTableInfo> tables)
    {
        _reader = reader;
        SourceLabel = sourceLabel;
        Migrations = migrations;
        Tables = tables;
    }

    /// <summary>The dump's own account of where it came from - for logs, not for decisions.</summary>
    public string SourceLabel { get; }

    /// <summary>Assembly id to last-applied migration, as read from the source database.</summary>
    public IReadOnlyDictionary<string, string> Migrations { get; }

    public IReadOnlyList<DumpTableInfo> Tables { get; }

    /// <summary>Opens a dump, leaving <paramref name="input"/> open. Throws on a foreign or damaged file.</summary>
    public static ZenvavelDumpReader Open(Stream input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // leaveOpen keeps the caller as owner of the stream. Disposing this reader, or the failure
        // path below, releases only the BinaryReader. Strings are length-prefixed UTF-8.
        var reader = new BinaryReader(input, System.Text.Encoding.UTF8, leaveOpen: true);
        try
        {
            // ReadBytes returns fewer bytes at end of stream, so a file shorter than the magic
            // fails the comparison and is reported as invalid.
            var magic = reader.ReadBytes(ZenvavelDumpWriter.Magic.Length);
            if (!magic.AsSpan().SequenceEqual(ZenvavelDumpWriter.Magic))
            {
                throw new InvalidDataException("فایل دادهٔ پشتیبان معتبر نیست.");
            }

            var format = reader.ReadByte();
            // Only format 1 is understood. Any other value stops before the header is interpreted.
            if (format != 1)
            {
                throw new InvalidDataException($"نسخهٔ {format} فایل دادهٔ پشتیبان پشتیبانی نمی‌شود.");
            }

            var sourceLabel = reader.ReadString();

            // The limits bound what a damaged count can make the reader allocate before any data
            // is checked. Zero is accepted.
            var migrationCount = ReadCount(reader, "migrations", 1024);
            var migrations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < migrationCount; index++)
            {
                // Keys compare case-insensitively, and a repeated key keeps its last value.
                migrations[reader.ReadString()] = reader.ReadString();
            }

            var tableCount = ReadCount(reader, "tables", 10_000);
            var tables = new List<DumpTableInfo>(tableCount);
            for (var index = 0; index < tableCount; index++)
            {
                var schema = reader.ReadString();
                var name = reader.ReadString();
                var columnCount = ReadCount(reader, "columns", 4096);
                var columns = new List<DumpColumnInfo>(columnCount);
                for (var column = 0; column < columnCount; column++)
                {
                    var columnName = reader.ReadString();
                    var type = (DumpValueType)reader.ReadByte();
                    // Nulls travel as a per-value flag byte, so a column must declare a concrete
                    // type. Unsupported (0), or a byte outside the enum, marks the file as damaged.
                    if (!Enum.IsDefined(type) || type == DumpValueType.Unsupported)
                    {
                        throw new InvalidDataException($"نوع دادهٔ ناشناخته برای ستون «{schema}.{name}.{columnName}».");
                    }

                    // Field order must match the writer exactly: name, type byte, then the
                    // identity flag.
                    columns.Add(new DumpColumnInfo(columnName, type, reader.ReadBoolean()));
                }

                tables.Add(new DumpTableInfo(schema, name, columns));
            }

            return new ZenvavelDumpReader(reader, sourceLabel, migrations, tables);
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the next table's rows, or <c>null</c> after the last one. The returned
    /// reader must be finished with - drained or disposed - before calling this again,
    /// since the two share one stream and one position.
    /// </summary>
    public DumpTableDataReader? MoveNextTable()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The previous table's remaining rows and its row-count trailer must be consumed first, or
        // the next table would start reading mid-row.
        _current?.Drain();
        if (_cursor >= Tables.Count)
        {
            // Cleared so that later calls return null again without re-draining a finished table.
            _current = null;
            return null;
        }

        _current = new DumpTableDataReader(_reader, Tables[_cursor]);
        _cursor++;
        return _current;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _reader.Dispose();
    }

    private static int ReadCount(BinaryReader reader, string what, int limit)
    {
        var count = reader.ReadInt32();
        if (count < 0 || count > limit)
        {
            throw new InvalidDataException($"تعداد {what} در فایل دادهٔ پشتیبان معتبر نیست.");
        }

        return count;
    }
}

/// <summary>
/// Rows of a single table, as an <see cref="IDataReader"/> - the one contract SqlBulkCopy
/// takes. Values are strongly typed; nothing is converted to text on the way through.
/// </summary>
public sealed class DumpTableDataReader : IDataReader
{
    private readonly BinaryReader _reader;
    /// <summary>
    /// One buffer reused for every row: values are valid only until the next Read.
    /// </summary>
    private readonly object?[] _values;
    private bool _finished;
    private long _rowsRead;

    internal DumpTableDataReader(BinaryReader reader, DumpTableInfo table)
    {
        _reader = reader;
        Table = table;
        _values = new object?[table.Columns.Count];
    }

    public DumpTableInfo Table { get; }

    /// <summary>The row count the dump recorded, valid once reading has finished.</summary>
    public long DeclaredRowCount { get; private set; }

    /// <summary>Rows actually read so far; comparing with <see cref="DeclaredRowCount"/> is the truncation check.</summary>
    public long RowsRead => _rowsRead;

    public int FieldCount => _values.Length;

    public bool IsClosed => _finished;

    public int Depth => 0;

    public int RecordsAffected => -1;

    /// <summary>
    /// Nulls are kept as null internally and exposed as DBNull, as IDataReader expects.
    /// </summary>
    public object this[int i] => _values[i] ?? DBNull.Value;

    public object this[string name] => this[GetOrdinal(name)];

    public bool Read()
    {
        // After the end marker the stream is not touched again, so Drain and Close on a finished
        // table do nothing.
        if (_finished)
        {
            return false;
        }

        // Each row starts with a non-zero byte. A zero byte ends the table and is followed by the
        // writer's Int64 row count.
        if (_reader.ReadByte() == 0)
        {
            DeclaredRowCount = _reader.ReadInt64();
            _finished = true;
            return false;
        }

        for (var index = 0; index < _values.Length; index++)
        {
            _values[index] = ReadValue(_reader, Table.Columns[index].ValueType);
        }

        _rowsRead++;
        return true;
    }

    /// <summary>Reads and discards the remaining rows, leaving the underlying stream positioned at the next table.</summary>
    public void Drain()
    {
        while (Read())
        {
        }
    }

    public string GetName(int i) => Table.Columns[i].Name;

    public int GetOrdinal(string name)
    {
        for (var index = 0; index < Table.Columns.Count; index++)
        {
            if (string.Equals(Table.Columns[index].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        throw new IndexOutOfRangeException($"The dump table '{Table.FullName}' has no column '{name}'.");
    }

    public Type GetFieldType(int i) => Table.Columns[i].ValueType switch
    {
        DumpValueType.Boolean => typeof(bool),
        DumpValueType.Byte => typeof(byte),
        DumpValueType.Int16 => typeof(short),
        DumpValueType.Int32 => typeof(int),
        DumpValueType.Int64 => typeof(long),
        DumpValueType.Decimal => typeof(decimal),
        DumpValueType.Single => typeof(float),
        DumpValueType.Double => typeof(double),
        DumpValueType.String => typeof(string),
        DumpValueType.DateTime => typeof(DateTime),
        DumpValueType.DateTimeOffset => typeof(DateTimeOffset),
        DumpValueType.TimeSpan => typeof(TimeSpan),
        DumpValueType.Guid => typeof(Guid),
        DumpValueType.Binary => typeof(byte[]),
        _ => typeof(object),
    };

    public string GetDataTypeName(int i) => GetFieldType(i).Name;

    public object GetValue(int i) => _values[i] ?? DBNull.Value;

    public int GetValues(object[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var count = Math.Min(values.Length, _values.Length);
        for (var index = 0; index < count; index++)
        {
            values[index] = _values[index] ?? DBNull.Value;
        }

        return count;
    }

    public bool IsDBNull(int i) => _values[i] is null;

    public bool GetBoolean(int i) => (bool)GetValue(i);

    public byte GetByte(int i) => (byte)GetValue(i);

    public short GetInt16(int i) => (short)GetValue(i);

    public int GetInt32(int i) => (int)GetValue(i);

    public long GetInt64(int i) => (long)GetValue(i);

    public decimal GetDecimal(int i) => (decimal)GetValue(i);

    public float GetFloat(int i) => (float)GetValue(i);

    public double GetDouble(int i) => (double)GetValue(i);

    public string GetString(int i) => (string)GetValue(i);

    public DateTime GetDateTime(int i) => (DateTime)GetValue(i);

    public Guid GetGuid(int i) => (Guid)GetValue(i);

    public char GetChar(int i) => throw new NotSupportedException();

    public long GetBytes(int i, long fieldOffset, byte[]? buffer, int bufferoffset, int length)
    {
        // A null buffer asks only for the total length, per the IDataReader convention.
        var value = (byte[])GetValue(i);
        if (buffer is null)
        {
            return value.Length;
        }

        // For example, 10 bytes with fieldOffset 4 and length 8 copies 6.
        var copied = (int)Math.Min(length, value.Length - fieldOffset);
        Array.Copy(value, fieldOffset, buffer, bufferoffset, copied);
        return copied;
    }

    public long GetChars(int i, long fieldoffset, char[]? buffer, int bufferoffset, int length) => throw new NotSupportedException();

    public IDataReader GetData(int i) => throw new NotSupportedException();

    public DataTable? GetSchemaTable() => null;

    public bool NextResult() => false;

    /// <summary>
    /// Closing drains, so the shared stream is left at the next table.
    /// </summary>
    public void Close() => Drain();

    /// <summary>
    /// Nothing is released here. The owning ZenvavelDumpReader drains this table on its next
    /// MoveNextTable.
    /// </summary>
    public void Dispose()
    {
    }

    private static object? ReadValue(BinaryReader reader, DumpValueType type)
    {
        // Each value has a presence byte. Zero means null and no payload follows.
        if (reader.ReadByte() == 0)
        {
            return null;
        }

        return type switch
        {
            DumpValueType.Boolean => reader.ReadBoolean(),
            DumpValueType.Byte => reader.ReadByte(),
            DumpValueType.Int16 => reader.ReadInt16(),
            DumpValueType.Int32 => reader.ReadInt32(),
            DumpValueType.Int64 => reader.ReadInt64(),
            DumpValueType.Decimal => reader.ReadDecimal(),
            DumpValueType.Single => reader.ReadSingle(),
            DumpValueType.Double => reader.ReadDouble(),
            DumpValueType.String => reader.ReadString(),
            DumpValueType.DateTime => new DateTime(reader.ReadInt64(), (DateTimeKind)reader.ReadByte()),
            DumpValueType.DateTimeOffset => new DateTimeOffset(new DateTime(reader.ReadInt64()), TimeSpan.FromMinutes(reader.ReadInt16())),
            DumpValueType.TimeSpan => TimeSpan.FromTicks(reader.ReadInt64()),
            DumpValueType.Guid => new Guid(reader.ReadBytes(16)),
            DumpValueType.Binary => ReadBinary(reader),
            _ => throw new InvalidDataException("نوع دادهٔ ناشناخته در فایل دادهٔ پشتیبان."),
        };
    }

    private static byte[] ReadBinary(BinaryReader reader)
    {
        var length = reader.ReadInt32();
        if (length < 0)
        {
            throw new InvalidDataException("طول دادهٔ دودویی در فایل پشتیبان معتبر نیست.");
        }

        // ReadBytes returns short at end of stream, so the length comparison is what detects a
        // truncated file.
        var buffer = reader.ReadBytes(length);
        if (buffer.Length != length)
        {
            throw new InvalidDataException("فایل دادهٔ پشتیبان زودتر از انتظار تمام شد.");
        }

        return buffer;
    }
}
