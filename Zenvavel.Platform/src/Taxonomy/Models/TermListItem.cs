namespace Zenvavel.Platform.Features.Taxonomy.Models;

/// <summary>
/// One term as shown in the taxonomy list, with its parent's id
/// (null for a top-level term).
/// </summary>
public sealed record TermListItem(
    Guid Id,
    string Name,
    string Slug,
    string? Description,
    Guid? ParentId,
    int DisplayOrder,
    int UsageCount,
    bool IsDefault);

/// <summary>
/// A candidate parent for the bulk-assign selector.
/// </summary>
public sealed record TermParentOption(
    Guid Id,
    string Name,
    Guid? ParentId);
