using Zenvavel.Framework.Core.Geography;

namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>
/// Province/city candidate lists for choice-field admin pickers, read from the geography catalog.
/// Values are region NAMES, as form options are names.
/// </summary>
public sealed class FormRegionService
{
    /// <summary>Source id of Iran in the geography catalog.</summary>
    private const int IranSourceId = 87;

    private readonly IGeographyService geography;

    public FormRegionService(IGeographyService geography)
    {
        this.geography = geography;
    }

    /// <summary>Iran's province names; empty when the catalog has no Iran rows yet.</summary>
    public async Task<IReadOnlyList<string>> GetProvincesAsync(CancellationToken cancellationToken = default)
    {
        var iran = await geography.GetBySourceIdAsync(IranSourceId, cancellationToken).ConfigureAwait(false);
        // The Iran row may be absent until the catalog is populated; callers get an empty list,
        // not an exception.
        if (iran is null)
        {
            return [];
        }

        var provinces = await geography.GetProvincesAsync(iran.Id, cancellationToken).ConfigureAwait(false);
        // Only names are returned, in the catalog's order, since choice options store names rather
        // than ids.
        return provinces.Select(province => province.Name).ToArray();
    }

    /// <summary>One province's city names; empty when the province is unknown.</summary>
    public async Task<IReadOnlyList<string>> GetCitiesAsync(
        string? provinceName,
        CancellationToken cancellationToken = default)
    {
        var province = await FindProvinceAsync(provinceName, cancellationToken).ConfigureAwait(false);
        // A blank, unknown or non-Iranian province name yields no cities, which also makes
        // IsCityOfAsync false.
        if (province is null)
        {
            return [];
        }

        var cities = await geography.GetCitiesAsync(province.Id, cancellationToken).ConfigureAwait(false);
        return cities.Select(city => city.Name).ToArray();
    }

    /// <summary>Whether the value is one of Iran's province names (exact name match).</summary>
    public async Task<bool> IsProvinceAsync(string? name, CancellationToken cancellationToken = default)
    {
        return await FindProvinceAsync(name, cancellationToken).ConfigureAwait(false) is not null;
    }

    /// <summary>Whether the city belongs to the named province.</summary>
    public async Task<bool> IsCityOfAsync(
        string? provinceName,
        string? cityName,
        CancellationToken cancellationToken = default)
    {
        // Blank city names are rejected before any catalog lookup.
        if (string.IsNullOrWhiteSpace(cityName))
        {
            return false;
        }

        var cities = await GetCitiesAsync(provinceName, cancellationToken).ConfigureAwait(false);
        // The input is trimmed but the comparison is ordinal, so case or character-form
        // differences from the catalog name do not match.
        return cities.Contains(cityName.Trim(), StringComparer.Ordinal);
    }

    private async Task<GeographicRegionInfo?> FindProvinceAsync(string? name, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // The Iran row and its provinces are fetched again on every call; nothing is cached here.
        var iran = await geography.GetBySourceIdAsync(IranSourceId, cancellationToken).ConfigureAwait(false);
        if (iran is null)
        {
            return null;
        }

        var provinces = await geography.GetProvincesAsync(iran.Id, cancellationToken).ConfigureAwait(false);
        // Only surrounding whitespace is forgiven; " Tehran " matches "Tehran", "tehran" does not.
        var trimmed = name.Trim();
        return provinces.FirstOrDefault(province =>
            string.Equals(province.Name, trimmed, StringComparison.Ordinal));
    }
}
