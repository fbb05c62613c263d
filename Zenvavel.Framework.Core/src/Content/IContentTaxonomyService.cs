using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Content;

/// <summary>Files content items (posts, pages, ...) under taxonomy terms.</summary>
public interface IContentTaxonomyService
{
    /// <summary>The editor's term lists; a new item (null id) starts with the default terms selected.</summary>
    Task<IReadOnlyList<ContentTaxonomyEditorGroup>> GetEditorGroupsAsync(
        IReadOnlyCollection<string> taxonomySystemNames,
        string entityType,
        Guid? entityId,
        string culture,
        CancellationToken cancellationToken = default);

    /// <summary>Validates the selection and creates (or reuses) the typed terms.</summary>
    Task<Result<ContentTaxonomyAssignment>> ResolveAssignmentAsync(
        IReadOnlyCollection<string> taxonomySystemNames,
        IReadOnlyCollection<Guid> selectedTermIds,
        IReadOnlyCollection<ContentNewTerm> newTerms,
        string culture,
        CancellationToken cancellationToken = default);

    /// <summary>Replaces the item's terms in the given taxonomies.</summary>
    Task<Result> ReplaceRelationsAsync(
        IReadOnlyCollection<string> taxonomySystemNames,
        string entityType,
        Guid entityId,
        IReadOnlyCollection<Guid> termIds,
        CancellationToken cancellationToken = default);

    /// <summary>Each item's terms; every requested id has an entry.</summary>
    Task<IReadOnlyDictionary<Guid, IReadOnlyList<ContentTermInfo>>> GetEntityTermsAsync(
        string entityType,
        IReadOnlyCollection<Guid> entityIds,
        string culture,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Guid>> FindEntityIdsByTermsAsync(
        string entityType,
        IReadOnlyCollection<Guid> termIds,
        CancellationToken cancellationToken = default);

    /// <summary>The public archive of a term found by taxonomy and slug in a culture, or null.</summary>
    Task<ContentTermArchiveInfo?> FindPublicTermAsync(
        string taxonomySystemName,
        string slug,
        string culture,
        CancellationToken cancellationToken = default);

    Task RemoveEntityRelationsAsync(
        string entityType,
        IReadOnlyCollection<Guid> entityIds,
        CancellationToken cancellationToken = default);

    /// <summary>Files items that have no term in the taxonomy under its default term.</summary>
    Task EnsureDefaultRelationsAsync(
        string taxonomySystemName,
        string entityType,
        IReadOnlyCollection<Guid> entityIds,
        CancellationToken cancellationToken = default);
}
