/*
 * Renders an id-addressed post preview for users holding the posts manage permission, in the
 * language named by the lang query value.
 */
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Posts.Services;

namespace Zenvavel.Platform.Features.Posts.Controllers;

/// <summary>
/// Authorized HTML preview of a post in a selected language.
/// </summary>
[Route("preview/post")]
public sealed class PostPreviewController : Controller
{
    private readonly PostContentService _content;
    private readonly ICultureContext _cultureContext;

    /// <summary>Creates the preview controller.</summary>
    public PostPreviewController(PostContentService content, ICultureContext cultureContext)
    {
        _content = content;
        _cultureContext = cultureContext;
    }

    /// <summary>Displays by id; slugs are intentionally never treated as authority.</summary>
    [HttpGet("{id:guid}")]
    [RequirePermission("content.posts.manage")]
    public async Task<IActionResult> Display(Guid id, [FromQuery] string? lang, CancellationToken cancellationToken)
    {
        // Unlike the feed, any configured language, including the default, is accepted and matched
        // ignoring case. An unknown or missing lang falls back to the default code.
        var culture = _cultureContext.Languages
            .FirstOrDefault(language => string.Equals(language.Code, lang, StringComparison.OrdinalIgnoreCase))
            ?.Code ?? _cultureContext.DefaultLanguage.Code;

        // The content culture item and both thread cultures are set before building, so the
        // preview renders in the chosen language.
        HttpContext.Items["zenvavel.content-culture"] = culture;
        var info = CultureInfo.GetCultureInfo(culture);
        CultureInfo.CurrentCulture = info;
        CultureInfo.CurrentUICulture = info;

        // Passes true where the public comment and password controllers pass false; a null result
        // becomes 404.
        var content = await _content.BuildAsync(id, true, culture, cancellationToken);
        return content is null ? NotFound() : View("ContentPost", content);
    }
}
