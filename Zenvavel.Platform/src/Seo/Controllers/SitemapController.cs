/*
 * Serves the public XML sitemap: an index at /sitemap.xml lists the paged source documents plus
 * URLs from index contributors, and each paged document is built from one published source's
 * nodes. Both actions read the site SEO settings first. They answer 404 when sitemaps are off, the
 * source is unknown or the page is past the end. Nodes become url elements with optional
 * alternates, images and videos. The serialized text is hashed into an ETag so a repeat request
 * can get 304, and the cache tags line up with those SeoSettingsController evicts after a save.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;
using System.Xml.Linq;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Web.Seo;

namespace Zenvavel.Platform.Features.Seo.Controllers;

/// <summary>
/// Responses are tagged in ConfigureOutputCache and varied by UI culture by the ZenvavelSeo policy,
/// where the cache key is built; every 404 path turns off cache storage so a missing sitemap isn't
/// cached.
/// </summary>
[OutputCache(PolicyName = "ZenvavelSeo")]
public sealed class SitemapController : Controller
{
	private static readonly XNamespace SitemapNs = "http://www.sitemaps.org/schemas/sitemap/0.9";
	private static readonly XNamespace XhtmlNs = "http://www.w3.org/1999/xhtml";
	private static readonly XNamespace ImageNs = "http://www.google.com/schemas/sitemap-image/1.1";
	private static readonly XNamespace VideoNs = "http://www.google.com/schemas/sitemap-video/1.1";
	private readonly IEnumerable<ISitemapIndexContributor> _indexContributors;
	/// <summary>
	/// Null when no settings provider is registered, in which case GetSettingsAsync falls back to a
	/// default snapshot.
	/// </summary>
	private readonly ISiteSeoSettingsProvider? _settings;

	public SitemapController(
		IEnumerable<ISiteSeoSettingsProvider> settingsProviders,
		IEnumerable<ISitemapIndexContributor> indexContributors)
	{
		_indexContributors = indexContributors;
		// Only the first registered provider is used, and any others are ignored.
		_settings = settingsProviders.FirstOrDefault();
	}

	[HttpGet("/sitemap.xml")]
	public async Task<IActionResult> Index(CancellationToken cancellationToken)
	{
		var settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
		if (!settings.EnableSitemap) { DisableOutputCache(); return NotFound(); }
		var baseUrl = BaseUrl(settings);
		// Copied into a new list so contributor URLs can be appended after the source documents,
		// which keeps source entries first.
		var documents = new List<string>(await SitemapSources.DocumentUrlsAsync(HttpContext.RequestServices, settings, baseUrl, cancellationToken).ConfigureAwait(false));
		var contribution = new SitemapIndexContribution(settings, baseUrl, Request.PathBase.Value ?? string.Empty);
		// Contributors run in sequence, each adding sitemap URLs and cache tags to the one shared
		// contribution object.
		foreach (var contributor in _indexContributors) await contributor.ContributeAsync(contribution, cancellationToken).ConfigureAwait(false);
		// Blank contributor URLs are dropped here, while duplicates are removed only when the
		// index is written.
		documents.AddRange(contribution.Sitemaps.Where(url => !string.IsNullOrWhiteSpace(url)));
		ConfigureOutputCache(contribution.CacheTags);

		// Distinct with ordinal comparison keeps the first occurrence, so URLs that differ only in
		// case both appear.
		return Xml(new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(SitemapNs + "sitemapindex",
			documents.Distinct(StringComparer.Ordinal).Select(url => new XElement(SitemapNs + "sitemap", new XElement(SitemapNs + "loc", url))))));
	}

	[HttpGet("/sitemaps/{key}-{page:int:min(1)}.xml")]
	public async Task<IActionResult> Source(string key, int page, CancellationToken cancellationToken)
	{
		var settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
		if (!settings.EnableSitemap) { DisableOutputCache(); return NotFound(); }
		// The route key is matched case-insensitively, so blog-1.xml and Blog-1.xml resolve to the
		// same provider, and the first match in published order wins.
		var provider = SitemapSources.Published(HttpContext.RequestServices, settings).FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
		if (provider is null) { DisableOutputCache(); return NotFound(); }
		var total = await provider.CountAsync(cancellationToken).ConfigureAwait(false);
		var size = settings.SitemapPageSize;
		// For example, 101 nodes with a page size of 50 give ceiling(2.02) = 3 pages, while 0
		// nodes give 0 pages, so even page 1 returns 404.
		var pages = (int)Math.Ceiling(total / (double)size);
		if (page > pages) { DisableOutputCache(); return NotFound(); }
		// Page 3 with a size of 50 skips 100 nodes and asks for up to 50.
		var nodes = await provider.GetNodesAsync((page - 1) * size, size, cancellationToken).ConfigureAwait(false);
		var baseUrl = BaseUrl(settings);
		// Prefixes are declared on the root so nested alternate, image and video elements don't
		// repeat xmlns. Nodes with a blank path are dropped, and a later node that repeats a path
		// (compared case-insensitively) is skipped.
		var document = new XElement(SitemapNs + "urlset",
			new XAttribute(XNamespace.Xmlns + "xhtml", XhtmlNs),
			new XAttribute(XNamespace.Xmlns + "image", ImageNs),
			new XAttribute(XNamespace.Xmlns + "video", VideoNs),
			nodes.Where(node => !string.IsNullOrWhiteSpace(node.Path)).DistinctBy(node => node.Path, StringComparer.OrdinalIgnoreCase).Select(node => BuildUrl(node, baseUrl)));
		// Paged documents add no tags beyond the fixed set.
		ConfigureOutputCache(Array.Empty<string>());
		return Xml(new XDocument(new XDeclaration("1.0", "utf-8", null), document));
	}

	/// <summary>
	/// loc is always written, while lastmod, changefreq and priority are written only when the node
	/// has them, followed by alternates, images and valid videos in that order.
	/// </summary>
	private static XElement BuildUrl(SitemapNode node, string baseUrl)
	{
		var url = new XElement(SitemapNs + "url", new XElement(SitemapNs + "loc", Absolute(node.Path, baseUrl)));
		// Converted to UTC and written to the second with a Z suffix, independent of the current
		// culture.
		if (node.LastModifiedUtc is { } updated) url.Add(new XElement(SitemapNs + "lastmod", updated.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)));
		if (node.ChangeFrequency is { } frequency) url.Add(new XElement(SitemapNs + "changefreq", frequency.ToString().ToLowerInvariant()));
		// Clamped to the range 0 to 1 and printed with one decimal, so 1.7 becomes 1.0.
		if (node.Priority is { } priority) url.Add(new XElement(SitemapNs + "priority", Math.Clamp(priority, 0, 1).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
		// Alternates without a culture are skipped, since their hreflang would be empty.
		foreach (var alternate in node.Alternates ?? [])
			if (!string.IsNullOrWhiteSpace(alternate.Culture)) url.Add(new XElement(XhtmlNs + "link", new XAttribute("rel", "alternate"), new XAttribute("hreflang", alternate.Culture), new XAttribute("href", Absolute(alternate.Path, baseUrl))));
		foreach (var image in node.Images ?? [])
		{
			var element = new XElement(ImageNs + "image", new XElement(ImageNs + "loc", Absolute(image.Url, baseUrl)));
			// A blank caption adds no element, and the image keeps only its loc.
			if (!string.IsNullOrWhiteSpace(image.Caption)) element.Add(new XElement(ImageNs + "caption", image.Caption));
			url.Add(element);
		}
		foreach (var video in node.Videos ?? [])
		{
			var element = BuildVideo(video, baseUrl);
			// Videos missing required fields come back as null and are left out rather than
			// written in part.
			if (element is not null) url.Add(element);
		}
		return url;
	}

	/// <summary>
	/// Returns null unless thumbnail, title and description are all present and at least one of the
	/// content or player URLs is set. Because &amp;&amp; binds tighter than ||, the last condition
	/// is true only when both URLs are blank.
	/// </summary>
	private static XElement? BuildVideo(SitemapVideo video, string baseUrl)
	{
		if (string.IsNullOrWhiteSpace(video.ThumbnailUrl) || string.IsNullOrWhiteSpace(video.Title) ||
			string.IsNullOrWhiteSpace(video.Description) ||
			string.IsNullOrWhiteSpace(video.ContentUrl) && string.IsNullOrWhiteSpace(video.PlayerUrl))
			return null;
		var element = new XElement(VideoNs + "video", new XElement(VideoNs + "thumbnail_loc", Absolute(video.ThumbnailUrl, baseUrl)),
			new XElement(VideoNs + "title", video.Title), new XElement(VideoNs + "description", video.Description));
		if (!string.IsNullOrWhiteSpace(video.ContentUrl)) element.Add(new XElement(VideoNs + "content_loc", Absolute(video.ContentUrl, baseUrl)));
		if (!string.IsNullOrWhiteSpace(video.PlayerUrl)) element.Add(new XElement(VideoNs + "player_loc", Absolute(video.PlayerUrl, baseUrl)));
		// Duration is written only for 1 to 28,800 seconds, and zero, negative or longer values
		// are omitted.
		if (video.DurationSeconds is > 0 and <= 28_800) element.Add(new XElement(VideoNs + "duration", video.DurationSeconds.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		if (video.PublishedOnUtc is { } published) element.Add(new XElement(VideoNs + "publication_date", published.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)));
		// family_friendly is written only when the flag is set, as yes or no, and
		// requires_subscription only when it is true.
		if (video.FamilyFriendly is { } familyFriendly) element.Add(new XElement(VideoNs + "family_friendly", familyFriendly ? "yes" : "no"));
		if (video.RequiresSubscription) element.Add(new XElement(VideoNs + "requires_subscription", "yes"));
		return element;
	}

	/// <summary>
	/// Serializes the document once and derives the ETag from exactly those bytes, so any change in
	/// the output changes the tag.
	/// </summary>
	private IActionResult Xml(XDocument document)
	{
		// The declaration is added by hand because XDocument.ToString leaves it out, and
		// formatting is disabled so the text and its hash carry no indentation.
		var text = document.Declaration?.ToString() + Environment.NewLine + document.ToString(SaveOptions.DisableFormatting);
		var bytes = System.Text.Encoding.UTF8.GetBytes(text);
		// The tag is the quoted lowercase hex SHA-256 of the UTF-8 bytes.
		var etag = "\"" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant() + "\"";
		Response.Headers.ETag = etag;
		Response.Headers.CacheControl = "public,max-age=600";
		// An If-None-Match value must equal the quoted tag exactly, and then 304 is returned with
		// the ETag and Cache-Control headers but no body.
		if (Request.Headers.IfNoneMatch.Any(value => string.Equals(value, etag, StringComparison.Ordinal))) return StatusCode(304);
		return Content(text, "application/xml", System.Text.Encoding.UTF8);
	}

	private async Task<SiteSeoSettingsSnapshot> GetSettingsAsync(CancellationToken cancellationToken) =>
		_settings is null ? new SiteSeoSettingsSnapshot() : await _settings.GetAsync(cancellationToken).ConfigureAwait(false);

	/// <summary>
	/// A CanonicalBaseUrl that parses as an absolute URI wins, and otherwise the request's scheme,
	/// host and path base are used. In both cases a trailing slash is trimmed so Absolute joins
	/// with a single slash.
	/// </summary>
	private string BaseUrl(SiteSeoSettingsSnapshot settings)
	{
		if (!Uri.TryCreate(settings.CanonicalBaseUrl, UriKind.Absolute, out var configured))
			return $"{Request.Scheme}://{Request.Host.ToUriComponent()}{Request.PathBase}".TrimEnd('/');
		return configured.AbsoluteUri.TrimEnd('/');
	}

	/// <summary>
	/// Absolute http or https URLs pass through unchanged, and anything else is joined to the base
	/// with exactly one slash, so "blog/a" and "/blog/a" both give base + "/blog/a".
	/// </summary>
	private static string Absolute(string value, string baseUrl) =>
		Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri.AbsoluteUri : baseUrl.TrimEnd('/') + "/" + value.TrimStart('/');

	private void ConfigureOutputCache(IEnumerable<string> contributed)
	{
		var feature = HttpContext.Features.Get<IOutputCacheFeature>();
		// The feature is absent when output caching isn't active for the request, and tagging is
		// then skipped.
		if (feature is null) return;
		// These include the tags SeoSettingsController evicts after a save, so a settings change
		// drops cached sitemaps.
		feature.Context.Tags.Add("seo:sitemap");
		feature.Context.Tags.Add("seo:settings");
		feature.Context.Tags.Add("site:metadata");
		feature.Context.Tags.Add("posts:all");
		feature.Context.Tags.Add("taxonomy:categories");
		feature.Context.Tags.Add("taxonomy:tags");
		foreach (var tag in contributed) feature.Context.Tags.Add(tag);
		// Storing the culture as a vary value keeps a separate cache entry for each UI culture.
		feature.Context.CacheVaryByRules.VaryByValues["culture"] = System.Globalization.CultureInfo.CurrentUICulture.Name;
	}

	/// <summary>
	/// Called before every 404 so the not-found response isn't stored and can't outlive a later
	/// change that enables the sitemap or adds nodes.
	/// </summary>
	private void DisableOutputCache()
	{
		var feature = HttpContext.Features.Get<IOutputCacheFeature>();
		if (feature is not null) feature.Context.AllowCacheStorage = false;
	}
}
