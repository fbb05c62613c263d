/*
 * Serves the site's style tokens as a public CSS file built from the current settings. An ETag
 * lets browsers revalidate it instead of downloading it again.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Typography;
using Zenvavel.Platform.Features.PageBuilder.Services;
using Zenvavel.Platform.Features.PageBuilder.Settings;

namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

/// <summary>دارایی\u200Cهای عمومی سایت.</summary>
[AllowAnonymous]
public sealed class SiteAssetsController(ISettingsService settingsService, IFontFamilyRegistry fonts) : Controller
{
    /// <summary>برگهٔ سبک توکن\u200Cهای ظاهری سایت.</summary>
    [HttpGet("site-assets/theme.css")]
    public async Task<IActionResult> ThemeCss(CancellationToken cancellationToken)
    {
        var settings = await settingsService.GetAsync<SiteStyleSettings>(cancellationToken);
        var css = SiteStyleCssBuilder.Build(settings, fonts);

        // The tag is the first 16 hex characters of the SHA-256 of the CSS text, in quotes, so any
        // change to the generated CSS gives a new tag.
        var tag = "\"" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(css)))[..16] + "\"";
        // no-cache still allows storing the file but requires revalidation on each use, and the
        // ETag check below answers that.
        Response.Headers.CacheControl = "public,no-cache";
        Response.Headers.ETag = tag;
        // The ETag is set before this check, so the 304 response carries it too.
        if (Request.Headers.IfNoneMatch.Contains(tag))
        {
            return StatusCode(StatusCodes.Status304NotModified);
        }

        return Content(css, "text/css; charset=utf-8");
    }
}
