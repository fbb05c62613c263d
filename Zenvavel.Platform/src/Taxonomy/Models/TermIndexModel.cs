using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Platform.Features.Taxonomy.Models;

/// <summary>
/// View model for the taxonomy terms index: the paged term list plus the
/// bulk-action parent options and the current filter/sort state.
/// </summary>
public sealed class TermIndexModel
{
    public required string TaxonomySystemName { get; init; }

    public required string TaxonomyDisplayName { get; init; }

    /// <summary>
    /// Taken from the taxonomy definition; flat taxonomies have no parent selector.
    /// </summary>
    public bool IsHierarchical { get; init; }

    /// <summary>
    /// Holds only the current page; Search, Sort and SortDescending describe how it was produced
    /// and are echoed back for paging links.
    /// </summary>
    public required PagedResult<TermListItem> Terms { get; init; }

    /// <summary>
    /// Candidate parents for the bulk-assign selector.
    /// </summary>
    public IReadOnlyList<TermParentOption> ParentOptions { get; init; } = Array.Empty<TermParentOption>();

    public string? Search { get; init; }

    public string? Sort { get; init; }

    public bool SortDescending { get; init; }
}
