namespace Zenvavel.Platform.Features.Pages.Models;

/// <summary>The distinct publishing actions a page save can request.</summary>
/// <remarks>
/// Strings rather than an enum so a missing or unknown value can fall back to a harmless default
/// instead of failing model binding, and so the same vocabulary is usable from JavaScript forms
/// without a mapping table.
/// </remarks>
public static class PageSaveIntents
{
    /// <summary>
    /// Values posted from forms and scripts must match these exactly. Any other value falls back to
    /// the default intent.
    /// </summary>
    public const string Update = "update";
    public const string SaveDraft = "save-draft";
    public const string SubmitForReview = "submit-review";
    public const string Publish = "publish";
    /// <summary>
    /// Pages can be unpublished directly; the post intents have no such value.
    /// </summary>
    public const string Unpublish = "unpublish";
    public const string Schedule = "schedule";
    public const string ChangeStatus = "change-status";
}
