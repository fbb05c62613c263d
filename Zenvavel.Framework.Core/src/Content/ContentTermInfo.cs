namespace Zenvavel.Framework.Core.Content;

/// <summary>A taxonomy term in one culture, as content screens list it.</summary>
public sealed record ContentTermInfo(
    Guid Id,
    string TaxonomySystemName,
    string Name,
    string Slug,
    Guid? ParentId,
    int DisplayOrder,
    int UsageCount,
    bool IsDefault);
