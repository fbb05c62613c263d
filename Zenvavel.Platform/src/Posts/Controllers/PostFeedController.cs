/*
 * Serves post feeds as RSS, Atom or JSON for the whole site or for one post type, category, tag or
 * author. Each scope action funnels into RenderAsync, which resolves the language from the route,
 * validates the format and asks the feed service for a document. It then sets ETag, Last-Modified
 * and Cache-Control headers before answering 304 or writing the body. When output caching is
 * active, the response is tagged so that evicting "posts:all", "site:metadata" or a per-type tag
 * clears it.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Services;

namespace Zenvavel.Platform.Features.Posts.Controllers;

/// <summary>
/// Anonymous cached RSS/Atom/JSON feeds for visible posts in a configured language.
/// </summary>
[AllowAnonymous]
[OutputCache(PolicyName = "ZenvavelFeed")]
public sealed class PostFeedController : Controller
{
    private readonly PostFeedService _feeds;
    private readonly ICultureContext _cultureContext;

    /// <summary>Creates the feed controller.</summary>
    public PostFeedController(PostFeedService feeds, ICultureContext cultureContext)
    {
        _feeds = feeds;
        _cultureContext = cultureContext;
    }

    /// <summary>All current posts.</summary>
    public Task<IActionResult> All([FromRoute]string? culture, string? format, CancellationToken cancellationToken)
        => RenderAsync(new PostFeedRequest(PostFeedScope.All, null), culture, format, cancellationToken);

    /// <summary>Current posts for one post type.</summary>
    public Task<IActionResult> Type(string postType, [FromRoute]string? culture, string? format, CancellationToken cancellationToken)
        => RenderAsync(new PostFeedRequest(PostFeedScope.PostType, postType), culture, format, cancellationToken);

    /// <summary>Current posts in one category.</summary>
    public Task<IActionResult> Category(string slug, [FromRoute]string? culture, string? format, CancellationToken cancellationToken)
        => RenderAsync(new PostFeedRequest(PostFeedScope.Category, slug), culture, format, cancellationToken);

    /// <summary>Current posts with one tag.</summary>
    public Task<IActionResult> Tag(string slug, [FromRoute]string? culture, string? format, CancellationToken cancellationToken)
        => RenderAsync(new PostFeedRequest(PostFeedScope.Tag, slug), culture, format, cancellationToken);

    /// <summary>Current posts by one author.</summary>
    public Task<IActionResult> Author(string userName, [FromRoute]string? culture, string? format, CancellationToken cancellationToken)
        => RenderAsync(new PostFeedRequest(PostFeedScope.Author, userName), culture, format, cancellationToken);

    private async Task<IActionResult> RenderAsync(PostFeedRequest request, string? requestedCulture, string? requestedFormat, CancellationToken cancellationToken)
    {
        // Culture is settled before the feed is built, since this sets the thread culture and the
        // "zenvavel.content-culture" item for the rest of the request.
        if (!SelectCulture(requestedCulture))
        {
            return NotFound();
        }

        var normalizedFormat = NormalizeFormat(requestedFormat);
        if (normalizedFormat is null)
        {
            return NotFound();
        }

        var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
        var document = await _feeds.BuildAsync(request, baseUrl, Request.Path, cancellationToken).ConfigureAwait(false);
        if (document is null)
        {
            return NotFound();
        }

        Response.Headers.ETag = document.ETag;
        // The "R" format is the RFC 1123 date form HTTP uses, and converting to UTC first keeps
        // its GMT label correct.
        Response.Headers.LastModified = document.LastModifiedUtc.ToUniversalTime().ToString("R", CultureInfo.InvariantCulture);
        // Clients and shared caches may reuse the feed for 300 seconds and serve it stale for
        // another 60 while revalidating.
        Response.Headers.CacheControl = "public,max-age=300,stale-while-revalidate=60";

        // Headers are set first so a 304 still carries them. Each If-None-Match value is split on
        // commas and every trimmed candidate is compared ordinally, so a header value of "x", "y"
        // matches an ETag of "y".
        if (Request.Headers.IfNoneMatch.Any(value => value?.Split(',').Any(candidate => string.Equals(candidate.Trim(), document.ETag, StringComparison.Ordinal)) == true))
        {
            return StatusCode(StatusCodes.Status304NotModified);
        }

        // The feature exists only when output caching runs for this request; otherwise tagging is
        // skipped.
        var cacheFeature = HttpContext.Features.Get<IOutputCacheFeature>();
        if (cacheFeature is not null)
        {
            // The policy already varies the cache key on culture before the action runs, which keeps
            // one language's cached feed from being served for another; this names the same culture.
            cacheFeature.Context.CacheVaryByRules.VaryByValues["culture"] = _cultureContext.CurrentCulture;
            cacheFeature.Context.Tags.Add("posts:all");
            cacheFeature.Context.Tags.Add("site:metadata");
            // Only the post-type scope adds a per-type tag, e.g. "posts:news" for post type
            // "news".
            if (request.Scope == PostFeedScope.PostType && request.Value is not null)
            {
                cacheFeature.Context.Tags.Add("posts:" + request.Value);
            }
        }

        return normalizedFormat switch
        {
            "atom" => File(PostFeedFormatter.Atom(document), "application/atom+xml; charset=utf-8"),
            "json" => File(PostFeedFormatter.Json(document), "application/feed+json; charset=utf-8"),
            _ => File(PostFeedFormatter.Rss(document), "application/rss+xml; charset=utf-8"),
        };
    }

    /// <summary>
    /// A blank route culture means the default language. A non-blank one must name a configured
    /// non-default language, so asking for the default code explicitly (e.g. "en" when "en" is the
    /// default) returns false and the caller answers 404.
    /// </summary>
    private bool SelectCulture(string? requestedCulture)
    {
        if (string.IsNullOrWhiteSpace(requestedCulture))
        {
            HttpContext.Items["zenvavel.content-culture"] = _cultureContext.DefaultLanguage.Code;
            ApplyRequestCulture(_cultureContext.DefaultLanguage.Code);
            return true;
        }

        var language = _cultureContext.Languages.FirstOrDefault(item => !item.IsDefault && string.Equals(item.Code, requestedCulture, StringComparison.OrdinalIgnoreCase));
        if (language is null)
        {
            return false;
        }

        // The configured code is stored rather than the route text, so "DE" in the URL is recorded
        // with the configured casing.
        HttpContext.Items["zenvavel.content-culture"] = language.Code;
        ApplyRequestCulture(language.Code);
        return true;
    }

    private static void ApplyRequestCulture(string culture)
    {
        var info = CultureInfo.GetCultureInfo(culture);
        CultureInfo.CurrentCulture = info;
        CultureInfo.CurrentUICulture = info;
    }

    /// <summary>
    /// Blank or "rss" in any case gives "rss". Other values are trimmed and lowercased, so " Atom "
    /// gives "atom" and "xml" gives null, which the caller turns into 404.
    /// </summary>
    private static string? NormalizeFormat(string? format)
        => string.IsNullOrWhiteSpace(format) || string.Equals(format, "rss", StringComparison.OrdinalIgnoreCase)
            ? "rss"
            : format?.Trim().ToLowerInvariant() switch
            {
                "atom" => "atom",
                "json" => "json",
                _ => null,
            };
}
