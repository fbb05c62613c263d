/*
 * Serves a read-only GET endpoint that combines stored site settings, the running version, the
 * surface policy mode and the request's own origin into one identity payload.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Surface;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Web.Api;

namespace Zenvavel.Platform.Features.Settings.Api;

/// <summary>Site identity: name, tagline, logo, culture, version, origin.</summary>
[ZenvavelApiGroup("core")]
[Route("api/core/site")]
public sealed class SiteApiController : ZenvavelApiControllerBase
{
    private readonly ISettingsService _settings;
    private readonly ISystemVersionProvider _version;
    private readonly ISiteSurfacePolicyProvider _surface;

    public SiteApiController(
        ISettingsService settings,
        ISystemVersionProvider version,
        ISiteSurfacePolicyProvider surface)
    {
        _settings = settings;
        _version = version;
        _surface = surface;
    }

    [HttpGet]
    [ProducesResponseType(typeof(ApiResponse<SiteIdentityModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // Settings and policy are awaited one after the other, and both calls pass the request's
        // cancellation token.
        var site = await _settings.GetAsync<SiteSettings>(cancellationToken).ConfigureAwait(false);
        var surface = await _surface.GetPolicyAsync(cancellationToken).ConfigureAwait(false);

        return ApiOk(new SiteIdentityModel(
            site.SiteName,
            site.Tagline,
            site.LogoUrl,
            site.DefaultCulture,
            _version.CurrentVersion,
            surface.Mode.ToString(),
            $"{Request.Scheme}://{Request.Host.Value}{Request.PathBase}".TrimEnd('/')));
    }
}

/// <summary>
/// SurfaceMode carries the enum member's name as text rather than its number.
/// </summary>
public sealed record SiteIdentityModel(
    string Name,
    string Tagline,
    string LogoUrl,
    string Culture,
    string Version,
    string SurfaceMode,
    string Origin);
