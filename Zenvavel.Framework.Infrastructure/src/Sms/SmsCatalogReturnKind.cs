namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>
/// How a cataloged SMS gateway operation returns its value.
/// </summary>
internal enum SmsCatalogReturnKind
{
    /// <summary>
    /// Task is zero, so an unset kind means a plain Task with no value.
    /// </summary>
    Task = 0,
    Receipt,
    Result,
    ResultOfReceipt
}
