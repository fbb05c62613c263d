namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>
/// The distinct publishing actions a save can request.
/// </summary>
/// <remarks>
/// Strings rather than an enum so a missing or unknown value can fall back to a harmless default
/// instead of failing model binding, and so the same vocabulary is usable from JavaScript forms
/// without a mapping table.
/// </remarks>
public static class PostSaveIntents
{
    /// <summary>
    /// There is no Unpublish here, unlike pages. An unknown posted intent falls back to the default
    /// rather than failing binding.
    /// </summary>
    public const string Update = "update";
    public const string SaveDraft = "save-draft";
    public const string SubmitForReview = "submit-review";
    public const string Publish = "publish";
    public const string Schedule = "schedule";
    public const string ChangeStatus = "change-status";
}
