namespace Zenvavel.Framework.Infrastructure.Backups.Database;

/// <summary>
/// The wire type of a value in the dump protocol.
/// </summary>
public enum DumpValueType : byte
{
    /// <summary>
    /// Values are implicit and go on the wire, so inserting or reordering members changes the
    /// protocol.
    /// </summary>
    Unsupported = 0,
    Boolean,
    Byte,
    Int16,
    Int32,
    Int64,
    Decimal,
    Single,
    Double,
    String,
    DateTime,
    DateTimeOffset,
    TimeSpan,
    Guid,
    Binary
}
