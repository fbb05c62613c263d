namespace Zenvavel.Platform.Features.Taxonomy.Models;

/// <summary>Actions accepted by the taxonomy listing's bulk-action form.</summary>
/// <remarks>
/// Kept as plain strings in the view model and matched with <c>string.Equals</c>, so a stale
/// or tampered taxonomy payload cannot be turned into an unhandled enum binding failure.
/// </remarks>
public static class TermBulkActions
{
    /// <summary>
    /// This is the only bulk action for terms, and it is matched as a literal string with
    /// string.Equals.
    /// </summary>
    public const string Delete = "delete";
}
