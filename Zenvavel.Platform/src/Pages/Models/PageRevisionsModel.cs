using Zenvavel.Framework.Web.Ui;

namespace Zenvavel.Platform.Features.Pages.Models;

/// <summary>
/// Revisions view model: the translation's full history, newest first, with the latest flagged,
/// plus the optional from→to field comparison.
/// </summary>
public sealed class PageRevisionsModel
{
    /// <summary>The page the revisions belong to.</summary>
    public Guid PageId { get; init; }

    /// <summary>The translation whose history is shown.</summary>
    public Guid TranslationId { get; init; }

    /// <summary>The translation's culture — shown as context (history and compare are per culture).</summary>
    public required string EditCulture { get; init; }

    /// <summary>The page's own title — the comparison's page-level context.</summary>
    public required string PageTitle { get; init; }

    /// <summary>The concurrency stamp restore carries back.</summary>
    public required string RowVersion { get; init; }

    /// <summary>The history, NEWEST FIRST (its first element is the latest).</summary>
    public IReadOnlyList<PageRevisionListItem> Revisions { get; init; } = [];

    /// <summary>The requested from→to field comparison (empty when none was asked).</summary>
    public IReadOnlyList<RevisionCompareField> Comparison { get; init; } = [];

    /// <summary>The revision the comparison FROM means, when one was asked.</summary>
    public Guid? FromRevisionId { get; init; }

    /// <summary>The revision the comparison TO means, when one was asked.</summary>
    public Guid? ToRevisionId { get; init; }
}
