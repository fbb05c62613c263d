namespace Zenvavel.Framework.Core.Geography;

/// <summary>A region of the imported geography tree; SourceId is its id in the seed data.</summary>
public sealed record GeographicRegionInfo(
    Guid Id,
    int SourceId,
    Guid? ParentId,
    GeographicRegionType Type,
    string? Code,
    string Name,
    string LatinName);
