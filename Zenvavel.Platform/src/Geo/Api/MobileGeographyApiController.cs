using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Geography;
using Zenvavel.Framework.Core.Mobile;
using Zenvavel.Framework.Web.Api;

namespace Zenvavel.Platform.Features.Geo.Api;

/// <summary>
///     The site's imported geography tree (continents, countries, provinces and cities), for catalogs that store
///     location as a GUID. The list endpoints answer with one uniform page; the country is optional and defaults to the
///     importer's source row 87.
/// </summary>
[ZenvavelApiGroup("core")]
[Route("api/mobile/geography")]
public sealed class MobileGeographyApiController(IGeographyService geography) : ZenvavelApiControllerBase
{
    private const int PageSize = 50;
    private const int MaxResolveIds = 100;
    private readonly IGeographyService _geography = geography;

    /// <summary>Continents, filtered and paginated on the server.</summary>
    [HttpGet("roots")]
    [ProducesResponseType(typeof(ApiResponse<MobileLookupPage>), StatusCodes.Status200OK)]
    public async Task<IActionResult> Roots([FromQuery] string? term, [FromQuery] int page, CancellationToken cancellationToken)
    {
        var roots = await _geography.GetRootsAsync(cancellationToken);
        return ApiOk(Paginate(roots, term, NormalizePage(page)));
    }

    /// <summary>
    ///     Countries, optionally under one continent.
    /// </summary>
    [HttpGet("countries")]
    [ProducesResponseType(typeof(ApiResponse<MobileLookupPage>), StatusCodes.Status200OK)]
    public async Task<IActionResult> Countries([FromQuery] Guid? continent, [FromQuery] string? term, [FromQuery] int page,
        CancellationToken cancellationToken)
    {
        var countries = await _geography.GetCountriesAsync(continent, cancellationToken);
        return ApiOk(Paginate(countries, term, NormalizePage(page)));
    }

    /// <summary>
    ///     The children of one country; an absent country means the default country. 404 when neither names one country,
    ///     which is what a site without imported geography looks like.
    /// </summary>
    [HttpGet("provinces")]
    [ProducesResponseType(typeof(ApiResponse<MobileLookupPage>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Provinces([FromQuery] Guid? country, [FromQuery] string? term, [FromQuery] int page,
        CancellationToken cancellationToken)
    {
        var countryId = await ResolveCountryAsync(country, cancellationToken);
        // Only a default lookup can produce null; an explicit country id is passed on even when no
        // such row exists.
        if (countryId is not { } id)
        {
            return ApiNotFound("دادهٔ تقسیمات کشوری روی این سایت نصب نشده است.");
        }

        var provinces = await _geography.GetProvincesAsync(id, cancellationToken);
        return ApiOk(Paginate(provinces, term, NormalizePage(page)));
    }

    /// <summary>The children of one province.</summary>
    [HttpGet("cities")]
    [ProducesResponseType(typeof(ApiResponse<MobileLookupPage>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> Cities([FromQuery] Guid province, [FromQuery] string? term, [FromQuery] int page,
        CancellationToken cancellationToken)
    {
        // A missing or unparsable province binds to Guid.Empty, so it is rejected here instead of
        // listing nothing.
        if (province == Guid.Empty)
        {
            return ApiValidation("شناسهٔ استان را بفرستید.");
        }

        var cities = await _geography.GetCitiesAsync(province, cancellationToken);
        return ApiOk(Paginate(cities, term, NormalizePage(page)));
    }

    /// <summary>
    ///     Filters by name (Persian or Latin) at any level, optionally pinned to one level and optionally under one parent.
    ///     The service is asked for the rows up to one past the requested page, which tells whether more exist.
    /// </summary>
    [HttpGet("search")]
    [ProducesResponseType(typeof(ApiResponse<MobileLookupPage>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> Search([FromQuery] string? term, [FromQuery] string? type, [FromQuery] Guid? parent,
        [FromQuery] int page, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(term))
        {
            return ApiValidation("عبارت جست‌وجو را بفرستید.");
        }

        GeographicRegionType? regionType = null;
        if (!string.IsNullOrWhiteSpace(type))
        {
            // IsDefined rejects numeric strings that parse to a value outside the enum, which
            // TryParse alone would accept.
            if (!Enum.TryParse<GeographicRegionType>(type, true, out var value) || !Enum.IsDefined(value))
            {
                return ApiValidation("سطح جغرافیایی معتبر نیست: قاره، کشور، استان یا شهر.");
            }

            regionType = value;
        }

        var requestedPage = NormalizePage(page);
        // Asks for every row up to the requested page plus one, so Page can skip earlier pages and
        // still probe for more; page 3 asks for 151 rows.
        var probed = await _geography.SearchAsync(term.Trim(), regionType, parent, (requestedPage * PageSize) + 1,
            cancellationToken);
        return ApiOk(Page(probed, requestedPage));
    }

    /// <summary>
    ///     Exact rows by id for seeding a selector that holds only ids: not paginated, missing and malformed ids skipped,
    ///     first occurrence order, so one stale id does not fail the whole list.
    /// </summary>
    [HttpGet("resolve")]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<Zenvavel.Framework.Core.Settings.SettingsChoice>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> Resolve([FromQuery] string? ids, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(ids))
        {
            return ApiValidation("فهرست شناسه‌ها را بفرستید.");
        }

        // Malformed entries become Guid.Empty and are then dropped, and duplicates are removed
        // before the cap, so at most 100 distinct ids reach the service.
        var requested = ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => Guid.TryParse(value, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty).Distinct().Take(MaxResolveIds).ToArray();
        // Input made only of commas, blanks or malformed ids leaves nothing to look up, and is
        // rejected rather than answered with an empty list.
        if (requested.Length == 0)
        {
            return ApiValidation("هیچ شناسهٔ معتبری در درخواست نبود.");
        }

        var resolved = new List<Zenvavel.Framework.Core.Settings.SettingsChoice>(requested.Length);
        // Ids are looked up one at a time in request order, so the answer keeps first-occurrence
        // order and unknown ids are skipped.
        foreach (var id in requested)
        {
            if (await _geography.GetByIdAsync(id, cancellationToken) is { } region)
            {
                resolved.Add(Choice(region));
            }
        }

        return ApiOk((IReadOnlyList<Zenvavel.Framework.Core.Settings.SettingsChoice>)resolved);
    }

    /// <summary>
    ///     An explicit country id always wins; otherwise the default country is the Iran row the domestic source
    ///     numbers 87, falling back to the first imported country so a geography without it still lists provinces.
    /// </summary>
    private async Task<Guid?> ResolveCountryAsync(Guid? requested, CancellationToken cancellationToken)
    {
        // Guid.Empty is treated as absent, so it falls through to the default country.
        if (requested is { } explicitId && explicitId != Guid.Empty)
        {
            return explicitId;
        }

        if (await _geography.GetBySourceIdAsync(87, cancellationToken) is { } iran)
        {
            return iran.Id;
        }

        var countries = await _geography.GetCountriesAsync(null, cancellationToken);
        // With no imported countries this yields null, which Provinces answers with 404.
        return countries.Count > 0 ? countries[0].Id : null;
    }

    /// <summary>
    /// Term filtering happens in memory over the full list the service returns, matching either
    /// name case-insensitively.
    /// </summary>
    private static MobileLookupPage Paginate(IReadOnlyList<GeographicRegionInfo> regions, string? term, int normalizedPage)
    {
        IEnumerable<GeographicRegionInfo> caught = regions;
        if (!string.IsNullOrWhiteSpace(term))
        {
            var needle = term.Trim();
            caught = caught.Where(region => region.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || region.LatinName.Contains(needle, StringComparison.OrdinalIgnoreCase));
        }

        return Page(caught, normalizedPage);
    }

    /// <summary>
    ///     One requested page, read with one extra row that tells whether more rows exist.
    /// </summary>
    private static MobileLookupPage Page(IEnumerable<GeographicRegionInfo> regions, int page)
    {
        // Reading PageSize + 1 rows tells whether a next page exists without counting; page 2
        // skips 50 and takes up to 51.
        var probed = regions.Skip((page - 1) * PageSize).Take(PageSize + 1).ToArray();
        var choices = new List<Zenvavel.Framework.Core.Settings.SettingsChoice>();
        choices.AddRange(probed.Take(PageSize).Select(Choice));
        return new MobileLookupPage(choices, probed.Length > PageSize);
    }

    /// <summary>
    ///     The region's id as the value and its localized name as the label.
    /// </summary>
    private static Zenvavel.Framework.Core.Settings.SettingsChoice Choice(GeographicRegionInfo region)
        => new(region.Id.ToString(), region.Name);
}
