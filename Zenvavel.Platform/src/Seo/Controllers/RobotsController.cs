/*
 * Builds the plain-text robots.txt response from the site's SEO settings, built-in default rules,
 * optional custom rules, and whatever groups, sitemaps and cache tags the registered
 * IRobotsContributor services add to a shared RobotsContribution. The body is hashed into an ETag,
 * served with a ten-minute public Cache-Control, and tagged for the output cache so it can be
 * evicted when the settings change. A matching If-None-Match header gets a 304 instead of the
 * body.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;
using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Platform.Features.Seo.Controllers;

[OutputCache(PolicyName = "ZenvavelSeo")]
public sealed class RobotsController(
    IEnumerable<ISiteSeoSettingsProvider> settingsProviders,
    IEnumerable<IRobotsContributor> contributors) : Controller
{
    /// <summary>
    /// Only the first registered provider is used; when none is registered, Index falls back to a
    /// default snapshot.
    /// </summary>
    private readonly ISiteSeoSettingsProvider? _settings = settingsProviders.FirstOrDefault();

    [HttpGet("/robots.txt")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var settings = _settings is null
            ? new SiteSeoSettingsSnapshot()
            : await _settings.GetAsync(cancellationToken).ConfigureAwait(false);
        var baseUrl = Uri.TryCreate(settings.CanonicalBaseUrl, UriKind.Absolute, out var configuredBase)
            ? configuredBase.AbsoluteUri.TrimEnd('/')
            : $"{Request.Scheme}://{Request.Host.ToUriComponent()}{Request.PathBase}".TrimEnd('/');

        var builder = new StringBuilder(512);
        builder.AppendLine("User-agent: *");
        // Which rules come back depends only on AllowSearchEngines.
        foreach (var rule in RobotsDefaults.For(settings.AllowSearchEngines))
        {
            builder.AppendLine(rule.ToString());
        }

        if (!string.IsNullOrWhiteSpace(settings.AdditionalRobotsRules))
        {
            builder.AppendLine();
            builder.AppendLine("# Custom rules");
            // Custom rules are trimmed as a whole and written under a comment header, after the
            // defaults.
            builder.AppendLine(settings.AdditionalRobotsRules.Trim());
        }

        // One contribution object is shared by all contributors, which run one after another in
        // registration order, so each one sees what earlier ones added.
        var contribution = new RobotsContribution(settings, baseUrl, Request.PathBase.Value ?? string.Empty);
        foreach (var contributor in contributors)
        {
            await contributor.ContributeAsync(contribution, cancellationToken).ConfigureAwait(false);
        }

        foreach (var group in contribution.Groups)
        {
            AppendGroup(builder, group);
        }

        var sitemaps = new List<string>();
        if (settings.EnableSitemap)
        {
            sitemaps.Add(baseUrl + "/sitemap.xml");
        }

        // The settings sitemap comes first, then contributor sitemaps that pass IsSingleLine.
        sitemaps.AddRange(contribution.Sitemaps.Where(IsSingleLine));
        if (sitemaps.Count > 0)
        {
            builder.AppendLine();
            // Exact duplicates are written once, keeping the first occurrence.
            foreach (var sitemap in sitemaps.Distinct(StringComparer.Ordinal))
            {
                builder.Append("Sitemap: ").AppendLine(sitemap);
            }
        }

        var content = builder.ToString();
        // The tag is the quoted lowercase hex SHA-256 of the UTF-8 body, so identical output
        // always produces the same tag.
        var etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant() + "\"";
        Response.Headers.ETag = etag;
        Response.Headers.CacheControl = "public,max-age=600";

        // Tags let a settings or metadata change evict the cached robots.txt entry.
        var cache = HttpContext.Features.Get<IOutputCacheFeature>();
        if (cache is not null)
        {
            cache.Context.Tags.Add("seo:settings");
            cache.Context.Tags.Add("site:metadata");
            foreach (var tag in contribution.CacheTags)
            {
                cache.Context.Tags.Add(tag);
            }
        }

        // Each header value must equal the tag exactly, so a weak "W/" tag or several tags joined
        // in one value do not match.
        if (Request.Headers.IfNoneMatch.Any(value => string.Equals(value, etag, StringComparison.Ordinal)))
        {
            return StatusCode(StatusCodes.Status304NotModified);
        }

        return Content(content, "text/plain", Encoding.UTF8);
    }

    /// <summary>
    /// A group with no usable user agent is dropped entirely, comments and rules included, because
    /// rules without a User-agent line would attach to the previous group.
    /// </summary>
    private static void AppendGroup(StringBuilder builder, RobotsGroup group)
    {
        var userAgents = group.UserAgents.Where(IsSingleLine).ToList();
        if (userAgents.Count == 0)
        {
            return;
        }

        builder.AppendLine();
        foreach (var comment in group.Comments.Where(IsSingleLine))
        {
            builder.Append("# ").AppendLine(comment);
        }

        foreach (var agent in userAgents)
        {
            builder.Append("User-agent: ").AppendLine(agent);
        }

        // Rules are kept or dropped by their Path alone.
        foreach (var rule in group.Rules.Where(rule => IsSingleLine(rule.Path)))
        {
            builder.AppendLine(rule.ToString());
        }
    }

    /// <summary>
    /// Rejects blank values and any value containing CR or LF, so a contributed value cannot start
    /// new directives.
    /// </summary>
    private static bool IsSingleLine(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && value.IndexOfAny(['\r', '\n']) < 0;
    }
}
