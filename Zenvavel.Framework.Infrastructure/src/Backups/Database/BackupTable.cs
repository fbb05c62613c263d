namespace Zenvavel.Framework.Infrastructure.Backups.Database;

/// <summary>
/// One user table's data-relevant shape: its columns and its row and size estimates.
/// </summary>
public sealed record BackupTable(
    string Schema,
    string Name,
    IReadOnlyList<BackupColumn> Columns,
    long EstimatedRows,
    long EstimatedBytes = 0)
{
    /// <summary>
    /// Unquoted key matched by the snapshot's lookups.
    /// </summary>
    public string FullName => $"{Schema}.{Name}";
    public string QuotedName => $"{SqlServerSchemaReader.Quote(Schema)}.{SqlServerSchemaReader.Quote(Name)}";

    /// <summary>
    /// Builds a new list on each access; callers iterating repeatedly should keep one copy.
    /// </summary>
    public IReadOnlyList<BackupColumn> InsertableColumns => [.. Columns.Where(column => column.IsInsertable)];
    public bool HasIdentity => Columns.Any(column => column.IsIdentity);
}
