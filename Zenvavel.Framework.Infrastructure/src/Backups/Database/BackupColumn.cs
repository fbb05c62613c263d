namespace Zenvavel.Framework.Infrastructure.Backups.Database;

/// <summary>
/// One physical column of a user table, with what a backup script needs to write its data.
/// </summary>
public sealed record BackupColumn(
    string Name,
    string SqlType,
    DumpValueType ValueType,
    bool IsComputed,
    bool IsRowVersion,
    bool IsIdentity,
    bool IsNullable,
    bool HasDefault)
{
    /// <summary>
    /// Computed columns, timestamp/rowversion columns and columns of unknown value type are
    /// excluded from the inserted column list. An identity column is inserted explicitly.
    /// </summary>
    public bool IsInsertable => !IsComputed && !IsRowVersion && ValueType != DumpValueType.Unsupported;

    /// <summary>
    /// A not-null column with no default, no identity and no computed expression.
    /// </summary>
    public bool IsRequired => !IsNullable && !HasDefault && !IsIdentity && !IsComputed;
}
