namespace Zenvavel.Framework.Core.Content;

/// <summary>One taxonomy's terms in a content editor, with the terms selected for the item.</summary>
public sealed record ContentTaxonomyEditorGroup(
    Guid TaxonomyId,
    string SystemName,
    string DisplayName,
    bool IsHierarchical,
    IReadOnlyList<ContentTermInfo> Terms,
    IReadOnlyList<Guid> SelectedTermIds)
{
    /// <summary>
    /// Whether the editor offers typing new term names. Names are matched to existing terms first;
    /// creating a term is checked against the manage permission when the assignment is resolved.
    /// </summary>
    public bool CanCreateTerms { get; init; } = true;
}
