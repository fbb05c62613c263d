/*
 * Serves GET api/mobile/status to callers holding "admin.mobile.status.view". It builds the site's
 * absolute root URL from the current request and passes it, with the HTTPS flag, to
 * MobileSiteStatusService. The result is returned wrapped by ApiOk.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.MobileAccess.Services;

namespace Zenvavel.Platform.Features.MobileAccess.Api;

[ZenvavelApiGroup("core")]
[Route("api/mobile/status")]
[RequirePermission("admin.mobile.status.view")]
public sealed class MobileSiteStatusApiController(MobileSiteStatusService status) : ZenvavelApiControllerBase
{
    [HttpGet]
    [ProducesResponseType(typeof(ApiResponse<Models.MobileSiteStatusModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        string root = $"{Request.Scheme}://{Request.Host.Value}{Request.PathBase}".TrimEnd('/');
        Models.MobileSiteStatusModel payload = await status.GetAsync(root, Request.IsHttps, cancellationToken).ConfigureAwait(false);
        return ApiOk(payload);
    }
}
