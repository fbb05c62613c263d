namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>Actions accepted by the post listing's bulk-action form.</summary>
/// <remarks>
/// Kept as plain strings in the view model and matched with <c>string.Equals</c>, so a stale
/// or tampered post payload cannot be turned into an unhandled enum binding failure.
/// </remarks>
public static class PostBulkActions
{
    /// <summary>
    /// These are compared with string.Equals against the posted value. Renaming one breaks forms
    /// already rendered with the old string.
    /// </summary>
    public const string Trash = "trash";
    public const string Restore = "restore";
    public const string DeletePermanently = "delete-permanently";
}
