namespace Zenvavel.Framework.Infrastructure.Backups.Database;

/// <summary>
/// One physical column of a dump table: its name, the type its values are stored as,
/// and whether it is an identity column.
/// </summary>
public sealed record DumpColumnInfo(
    string Name,
    DumpValueType ValueType,
    bool IsIdentity);

/// <summary>
/// One table recovered from a dump. <see cref="Schema"/> and <see cref="Name"/> are the
/// physical names of the table.
/// </summary>
public sealed record DumpTableInfo(
    string Schema,
    string Name,
    IReadOnlyList<DumpColumnInfo> Columns)
{
    /// <summary>
    /// Unquoted, for messages and logs.
    /// </summary>
    public string FullName => Schema + "." + Name;

    /// <summary>
    /// Each part is quoted separately and joined by a plain dot.
    /// </summary>
    public string QuotedName => SqlServerSchemaReader.Quote(Schema) + "." + SqlServerSchemaReader.Quote(Name);

    /// <summary>
    /// True if any column is marked as an identity column.
    /// </summary>
    public bool HasIdentity => Columns.Any(column => column.IsIdentity);
}
