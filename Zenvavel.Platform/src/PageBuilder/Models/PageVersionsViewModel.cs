using Zenvavel.Framework.Web.Ui;

namespace Zenvavel.Platform.Features.PageBuilder.Models;

/// <summary>
/// Model for the per-page version history page.
/// </summary>
public sealed class PageVersionsViewModel
{
    /// <summary>
    /// Versions defaults to an empty list, so the view can enumerate it without a null check when a
    /// page has no versions.
    /// </summary>
    public Guid PageId { get; init; }
    public Guid PageTranslationId { get; init; }
    public IReadOnlyList<PageVersionListItem> Versions { get; init; } = [];

    /// <summary>
    /// Both ids are nullable, so a missing value means that side of the comparison was not chosen;
    /// Comparison stays empty unless the model is built with its entries.
    /// </summary>
    public Guid? FromVersionId { get; init; }
    public Guid? ToVersionId { get; init; }

    /// <summary>
    /// Side-by-side summary of what differs between <see cref="FromVersionId"/>
    /// and <see cref="ToVersionId"/>. Empty by default.
    /// </summary>
    public IReadOnlyList<RevisionCompareField> Comparison { get; init; } = [];

    /// <summary>
    /// The raw document JSON of a version.
    /// </summary>
    public string DocumentJson { get; init; } = string.Empty;
}
