/*
 * Exposes two GET endpoints under guide/{audience}: one returns a rendered article as JSON, and
 * the other streams one of its media assets. Both first parse the audience and run the same
 * authorization step. That step leaves non-admin audiences open and answers 404 for admin content
 * unless the user is authenticated and holds the configured permission. The article endpoint gives
 * the renderer a base path that points back at the asset endpoint, so asset URLs in the HTML are
 * served by this same controller.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Guides;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Framework.Web.Guides;

/// <summary>
/// Serves guide articles and their assets. Administrator guides are protected by a permission.
/// </summary>
[Route("guide")]
public sealed class GuidesController : Controller
{
    /// <summary>
    /// Browsers may keep assets for seven days (604800 seconds), and "private" keeps shared caches
    /// from storing them.
    /// </summary>
    private static readonly TimeSpan AssetMaxAge = TimeSpan.FromDays(7);

    private readonly IGuideLibrary _guides;
    private readonly IGuideTopicCatalog _topics;
    private readonly GuideHtmlRenderer _renderer;
    private readonly IPermissionChecker _permissions;
    private readonly IOptions<GuideOptions> _options;

    public GuidesController(
        IGuideLibrary guides,
        IGuideTopicCatalog topics,
        GuideHtmlRenderer renderer,
        IPermissionChecker permissions,
        IOptions<GuideOptions> options)
    {
        _guides = guides;
        _topics = topics;
        _renderer = renderer;
        _permissions = permissions;
        _options = options;
    }

    /// <summary>
    /// An unknown audience and denied admin access both return 404. A library failure returns
    /// status 200 with success false and the error message, so clients must check success rather
    /// than the status code.
    /// </summary>
    [HttpGet("{audience}/{key}")]
    public async Task<IActionResult> Article(string audience, string key, CancellationToken cancellationToken)
    {
        if (!GuideAudiences.TryParse(audience, out var parsedAudience))
        {
            return NotFound();
        }

        if (await AuthorizeAsync(parsedAudience, cancellationToken) is { } denied)
        {
            return denied;
        }

        var result = await _guides.GetAsync(parsedAudience, key, cancellationToken);
        if (result.IsFailure)
        {
            return Json(new { success = false, message = result.Error.Message });
        }

        var article = result.Value;
        var rendered = _renderer.Render(article, AssetBasePath(parsedAudience));
        // Topic lookup uses the article's own key. A missing topic gives a null topic field, not
        // an error.
        var topic = _topics.Find(parsedAudience, article.Key);
        return Json(new
        {
            success = true,
            key = article.Key,
            title = article.Title,
            summary = article.Summary,
            topic = topic?.Title,
            minutes = article.EstimatedMinutes,
            updatedAtUtc = article.UpdatedAtUtc,
            revision = article.Revision,
            html = rendered.Html,
            outline = rendered.Outline.Select(entry => new { id = entry.Id, text = entry.Text, level = entry.Level }),
        });
    }

    /// <summary>
    /// The guid route constraint means a non-Guid id does not match this route at all.
    /// </summary>
    [HttpGet("{audience}/asset/{id:guid}")]
    public async Task<IActionResult> Asset(string audience, Guid id, CancellationToken cancellationToken)
    {
        if (!GuideAudiences.TryParse(audience, out var parsedAudience))
        {
            return NotFound();
        }

        if (await AuthorizeAsync(parsedAudience, cancellationToken) is { } denied)
        {
            return denied;
        }

        // Range and If-None-Match are passed on as raw strings, or as null when blank. The library
        // then decides between partial, full and not-modified results.
        var range = Request.Headers.Range.ToString();
        var etag = Request.Headers.IfNoneMatch.ToString();
        var opened = await _guides.OpenAssetAsync(
            parsedAudience,
            id,
            string.IsNullOrWhiteSpace(range) ? null : range,
            string.IsNullOrWhiteSpace(etag) ? null : etag,
            cancellationToken);

        if (opened.IsFailure)
        {
            return NotFound();
        }

        await using var stream = opened.Value;
        // Headers are set before any body bytes are written, because they cannot change once the
        // response has started.
        Response.Headers.CacheControl = $"private, max-age={(long)AssetMaxAge.TotalSeconds}";
        var entityTag = stream.ETag;
        if (!string.IsNullOrEmpty(entityTag))
        {
            Response.Headers.ETag = entityTag;
        }

        // A 304 from the library, or a result with no content stream, ends as 304 with no body.
        // The ETag set above is still sent with it.
        if (stream.StatusCode == StatusCodes.Status304NotModified || stream.Content is null)
        {
            return StatusCode(StatusCodes.Status304NotModified);
        }

        if (stream.AcceptsRanges)
        {
            Response.Headers.AcceptRanges = "bytes";
        }

        var contentRange = stream.ContentRange;
        if (!string.IsNullOrEmpty(contentRange))
        {
            Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.ContentRange] = contentRange;
        }

        if (stream.ContentLength is { } length)
        {
            Response.ContentLength = length;
        }

        // The library's status code is used unchanged, so a partial result keeps whatever status
        // it chose, together with the Content-Range it supplied.
        Response.StatusCode = stream.StatusCode;
        Response.ContentType = stream.ContentType;
        await stream.Content.CopyToAsync(Response.Body, cancellationToken);
        // EmptyResult stops MVC from writing anything more after the body has been streamed.
        return new EmptyResult();
    }

    /// <summary>
    /// Returns null to mean allowed; any non-null result is the response to send. Admin denial uses
    /// 404, not 401 or 403, so an unauthorized caller gets the same answer as for a missing
    /// article.
    /// </summary>
    private async Task<IActionResult> AuthorizeAsync(GuideAudience audience, CancellationToken cancellationToken)
    {
        if (audience != GuideAudience.Admin)
        {
            return null;
        }

        if (User.Identity?.IsAuthenticated != true)
        {
            return NotFound();
        }

        return await _permissions.IsGrantedAsync(_options.Value.AdminPermission, cancellationToken) ? null : NotFound();
    }

    /// <summary>
    /// Includes PathBase so asset URLs still resolve when the app is hosted under a sub-path.
    /// </summary>
    private string AssetBasePath(GuideAudience audience)
        => $"{Request.PathBase}/guide/{GuideAudiences.Name(audience)}/asset";
}
