namespace Zenvavel.Framework.Infrastructure.Backups.Database;

/// <summary>
/// A reflection of the source database: its tables, the tables referenced by others,
/// the applied migrations and the unsupported columns.
/// </summary>
public sealed record BackupSchemaSnapshot(
    IReadOnlyList<BackupTable> Tables,
    IReadOnlySet<string> ReferencedTables,
    IReadOnlyDictionary<string, string> Migrations,
    IReadOnlyList<string> UnsupportedColumns)
{
    /// <summary>
    /// Null when no table matches, ignoring case.
    /// </summary>
    public BackupTable? Find(string fullName) =>
        Tables.FirstOrDefault(table => string.Equals(table.FullName, fullName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matching follows the set's own comparer, not Find's case-insensitive rule.
    /// </summary>
    public bool CanTruncate(BackupTable table) => !ReferencedTables.Contains(table.FullName);

    /// <summary>
    /// The order to clear <paramref name="tables"/> in (every table of the snapshot when
    /// <paramref name="includeAllTables"/>): tables no foreign key references first, the referenced
    /// (principal) tables last, each group in its given order. Reversed, it is the order to load data in.
    /// </summary>
    public List<BackupTable> OrderTables(IEnumerable<BackupTable> tables, bool includeAllTables) =>
        [.. (includeAllTables ? Tables : tables).OrderBy(table => ReferencedTables.Contains(table.FullName))];
}
