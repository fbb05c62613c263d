namespace Zenvavel.Platform.Features.Pages.Models;

/// <summary>Actions accepted by the page listing's bulk-action form.</summary>
/// <remarks>
/// Kept as plain strings in the view model and matched with <c>string.Equals</c>, so a stale
/// or tampered page payload cannot be turned into an unhandled enum binding failure.
/// </remarks>
public static class PageBulkActions
{
    /// <summary>
    /// The request is matched against these literal strings. A renamed value would silently stop
    /// matching forms already rendered.
    /// </summary>
    public const string Trash = "trash";
    public const string Restore = "restore";
    public const string DeletePermanently = "delete-permanently";
}
