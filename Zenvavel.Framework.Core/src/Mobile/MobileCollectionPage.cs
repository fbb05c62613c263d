namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A page of collection rows with the facets the app can filter by.</summary>
public sealed record MobileCollectionPage(
    IReadOnlyList<IReadOnlyDictionary<string, object>> Items,
    IReadOnlyList<MobileFacet> Facets,
    int Page,
    int PageSize,
    int TotalItems);
