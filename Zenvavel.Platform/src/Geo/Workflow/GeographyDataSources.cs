using Zenvavel.Framework.Core.Geography;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Geo.Workflow;

/// <summary>
/// Supplies provinces for a workflow state machine's options field. The value is the province <b>id</b> and
/// the display is its name, so the stored value stays stable when a region is renamed. Parent-aware:
/// given a country's id as the parent, only that country's provinces are returned; with no parent, the first
/// country's provinces are used.
/// </summary>
internal sealed class ProvinceDataSource : IWorkflowDataSource
{
    private readonly IGeographyService geography;

    public ProvinceDataSource(IGeographyService geography)
    {
        this.geography = geography;
    }

    public string Key => "geo.provinces";

    public string DisplayName => "استان‌ها";

    public string Description => "فهرست استان‌های کشور پیش‌فرض.";

    public bool IsHierarchical => true;

    public async Task<IReadOnlyList<WorkflowDataItem>> ListAsync(
        string? search, string? parentValue, int take, CancellationToken cancellationToken = default)
    {
        // A parent value that is not a Guid, or is absent, falls back to the first country; with
        // no countries at all the list is empty.
        var country = await ResolveCountryAsync(this.geography, parentValue, cancellationToken).ConfigureAwait(false);
        if (country is null)
        {
            return [];
        }

        var provinces = await this.geography.GetProvincesAsync(country.Value, cancellationToken).ConfigureAwait(false);
        // The country id is passed as the fallback parent so items whose ParentId is null still
        // report the country they were listed under.
        return Project(provinces, search, take, parent: country.Value);
    }

    public async Task<WorkflowDataItem?> FindAsync(string value, CancellationToken cancellationToken = default)
        => await FindRegionAsync(this.geography, value, cancellationToken).ConfigureAwait(false);

    /// <summary>Resolves the parent value (a country id, or absent) to a country id, defaulting to the first country.</summary>
    internal static async Task<Guid?> ResolveCountryAsync(
        IGeographyService geography, string? parentValue, CancellationToken cancellationToken)
    {
        // Any parseable Guid is returned as is, without checking that it names a country; an
        // unknown id just yields an empty province list.
        if (Guid.TryParse(parentValue, out var parent))
        {
            return parent;
        }

        var countries = await geography.GetCountriesAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        // "First" is whatever order GetCountriesAsync returns; this method does no sorting of its
        // own.
        return countries.Count > 0 ? countries[0].Id : null;
    }

    /// <summary>Resolves a region id string to a labelled item; <c>null</c> when the value is unknown.</summary>
    internal static async Task<WorkflowDataItem?> FindRegionAsync(
        IGeographyService geography, string value, CancellationToken cancellationToken)
    {
        // Stored values are region ids, so a non-Guid value (for example a name) is reported as
        // unknown instead of being looked up.
        if (!Guid.TryParse(value, out var id))
        {
            return null;
        }

        var region = await geography.GetByIdAsync(id, cancellationToken).ConfigureAwait(false);
        return region is null ? null : new WorkflowDataItem(region.Id.ToString(), region.Name, region.ParentId?.ToString());
    }

    /// <summary>Filters regions by a name substring, projects them to items and caps the count.</summary>
    internal static IReadOnlyList<WorkflowDataItem> Project(
        IReadOnlyList<GeographicRegionInfo> regions, string? search, int take, Guid? parent)
    {
        var enumerable = (IEnumerable<GeographicRegionInfo>)regions;
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search is an ordinal, case-insensitive substring match on Name only; LatinName
            // and Code are not searched.
            enumerable = enumerable.Where(region => region.Name.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // take is clamped to at least 1, so zero or a negative take still returns one item when
        // any match; take 0 never means "none".
        return
        [
            .. enumerable
                .Take(Math.Max(take, 1))
                .Select(region => new WorkflowDataItem(
                    region.Id.ToString(),
                    region.Name,
                    (region.ParentId ?? parent)?.ToString())),
        ];
    }
}

/// <summary>
/// Supplies cities. The value is the city <b>id</b>; the display is its name. When given a province's
/// id as the parent, only that province's cities are returned; with no parent it searches all cities.
/// </summary>
internal sealed class CityDataSource : IWorkflowDataSource
{
    private readonly IGeographyService geography;

    public CityDataSource(IGeographyService geography)
    {
        this.geography = geography;
    }

    public string Key => "geo.cities";

    public string DisplayName => "شهرها";

    public string Description => "شهرهای یک استان. مقدار استان را به‌عنوان والد بدهید.";

    public bool IsHierarchical => true;

    public async Task<IReadOnlyList<WorkflowDataItem>> ListAsync(
        string? search, string? parentValue, int take, CancellationToken cancellationToken = default)
    {
        // With a province parent, the province's cities are loaded and then filtered in memory, so
        // search applies within that province only.
        if (Guid.TryParse(parentValue, out var province))
        {
            var cities = await this.geography.GetCitiesAsync(province, cancellationToken).ConfigureAwait(false);
            return ProvinceDataSource.Project(cities, search, take, parent: province);
        }

        // Without a parent, an empty search returns nothing instead of every city in the dataset.
        if (string.IsNullOrWhiteSpace(search))
        {
            return [];
        }

        // The service applies the search and limit here, so Project gets no search; it still caps
        // to take and the parent stays null unless the region has one.
        var matches = await this.geography.SearchAsync(
            search, GeographicRegionType.City, take: Math.Max(take, 1), cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return ProvinceDataSource.Project(matches, search: null, take, default);
    }

    public async Task<WorkflowDataItem?> FindAsync(string value, CancellationToken cancellationToken = default)
        => await ProvinceDataSource.FindRegionAsync(this.geography, value, cancellationToken).ConfigureAwait(false);
}
