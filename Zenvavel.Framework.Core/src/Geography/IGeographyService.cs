namespace Zenvavel.Framework.Core.Geography;

/// <summary>Reads the geography tree (continents, countries, provinces, cities).</summary>
public interface IGeographyService
{
    Task<GeographicRegionInfo?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks a region up by its numeric source id rather than its Guid.
    /// </summary>
    Task<GeographicRegionInfo?> GetBySourceIdAsync(int sourceId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GeographicRegionInfo>> GetRootsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GeographicRegionInfo>> GetChildrenAsync(Guid parentId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GeographicRegionInfo>> GetCountriesAsync(Guid? continentId = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GeographicRegionInfo>> GetProvincesAsync(Guid countryId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GeographicRegionInfo>> GetCitiesAsync(Guid provinceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// term, type and parent are all optional, and take defaults to 50.
    /// </summary>
    Task<IReadOnlyList<GeographicRegionInfo>> SearchAsync(
        string? term,
        GeographicRegionType? type = null,
        Guid? parentId = null,
        int take = 50,
        CancellationToken cancellationToken = default);
}
