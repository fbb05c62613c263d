/*
 * Renders a self-closing `<seo>` Razor element into head markup: the title, description, canonical
 * link, robots directives, hreflang alternates, prev/next links, Open Graph and Twitter tags, and
 * a schema.org JSON-LD graph. ProcessAsync draws on three inputs: per-page metadata, the
 * request-scoped SEO context, and site-wide settings from the first registered settings provider.
 * For each value it takes the first non-blank candidate through First. Paths become absolute URLs
 * against one base URL worked out per call, and the same title, description, canonical and image
 * values feed every section so they agree. All markup goes into one StringBuilder, which replaces
 * the element.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Framework.Web.Seo;

[HtmlTargetElement("seo", TagStructure = TagStructure.WithoutEndTag)]
public sealed class SeoTagHelper(
    ISeoContext seoContext,
    IHttpContextAccessor httpContextAccessor,
    IEnumerable<ISiteSeoSettingsProvider> settingsProviders
) : TagHelper
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private ISeoContext _seoContext = seoContext;
    private IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    /// <summary>
    /// Only the first registered provider is consulted; with none registered, ProcessAsync uses a
    /// default-constructed settings snapshot instead.
    /// </summary>
    private readonly ISiteSeoSettingsProvider? _settingsProvider = settingsProviders.FirstOrDefault();

    /// <summary>
    /// When false, no `&lt;title&gt;` element is written, though the resolved title still feeds the
    /// Open Graph, Twitter and structured-data output.
    /// </summary>
    [HtmlAttributeName("include-title")]
    public bool IncludeTitle { get; set; }

    public override async Task ProcessAsync(
        TagHelperContext context,
        TagHelperOutput output
    )
    {
        ArgumentNullException.ThrowIfNull(output);

        // A null tag name drops the `<seo>` wrapper itself, so only the generated tags reach the
        // page.
        output.TagName = null;

        var httpContext = _httpContextAccessor.HttpContext;
        var request = httpContext?.Request;
        // The settings load is tied to RequestAborted so it is cancelled with the request; outside
        // a request no cancellation is possible.
        var site =
            _settingsProvider is null
                ? new SiteSeoSettingsSnapshot()
                : await _settingsProvider
                    .GetAsync(httpContext?.RequestAborted ?? CancellationToken.None)
                    .ConfigureAwait(false);
        var metadata = _seoContext.Metadata ?? new SeoMetadata();
        // The home page is assumed when there is no request at all, or when the path below
        // PathBase is exactly "/". A site mounted at "/blog" therefore treats "/blog/" as home,
        // while "/about" is not.
        var isHomePage = request?.Path is not { } path || path.Value == "/";
        // Title candidates in order: page meta title, site home title (home page only), context
        // title, site name. With context title "Pricing", template "%title% %sep% %sitename%",
        // separator "|" and site name "Docs", the result is "Pricing | Docs". The home page always
        // uses the Home template, whatever the context asks for.
        var title = ApplyTitleTemplate(
            First(metadata.MetaTitle, isHomePage ? site.HomeTitle : null, _seoContext.Title, site.SiteName),
            ResolveTitleTemplate(site, isHomePage ? SeoTitleTemplateKind.Home : _seoContext.TitleTemplate),
            site
        );
        // Markup is stripped from whichever candidate wins, so the value may come back null or
        // empty, and then no description tag is written.
        var description = PlainText(
            First(
                metadata.MetaDescription,
                isHomePage ? site.HomeDescription : null,
                _seoContext.DescriptionFallback,
                isHomePage ? site.Tagline : null
            )
        );
        var baseUrl = ResolveBaseUrl(site.CanonicalBaseUrl, request);
        // Without an explicit canonical, the current path is used; RequestPath reads only Path, so
        // the query string is never part of the canonical URL.
        var canonical = ResolveUrl(
            First(metadata.CanonicalUrl, _seoContext.CanonicalPath, RequestPath(request))
        , baseUrl);
        var image = ResolveUrl(First(
            metadata.OgImageUrl,
            _seoContext.ImageUrl,
            site.DefaultSocialImageUrl
        ), baseUrl);
        // The Twitter image prefers its own URL, then falls back through the same chain as the
        // Open Graph image.
        var twitterImage = ResolveUrl(
            First(
                metadata.TwitterImageUrl,
                metadata.OgImageUrl,
                _seoContext.ImageUrl,
                site.DefaultSocialImageUrl
            ),
            baseUrl
        );
        var imageAlt = First(metadata.OgImageAlt, _seoContext.ImageAlt);

        var builder = new StringBuilder(2048);
        if (IncludeTitle && !string.IsNullOrWhiteSpace(title))
        {
            builder.Append("<title>")
                .Append(Encode(title))
                .Append("</title>");
        }

        if (!string.IsNullOrWhiteSpace(description))
        {
            Meta(builder, "name", "description", description);
        }

        if (!string.IsNullOrWhiteSpace(canonical))
        {
            Link(builder, "canonical", canonical);
        }

        // A robots meta tag is written on every page, even when all indexing is allowed
        // ("index,follow").
        AppendRobots(builder, metadata, site.AllowSearchEngines);
        // The header sends both noindex and nofollow whenever the page is not indexable,
        // regardless of NoFollow; TryAdd leaves any X-Robots-Tag already set on the response
        // unchanged.
        if (!site.AllowSearchEngines || metadata.NoIndex)
        {
            httpContext?.Response.Headers.TryAdd("X-Robots-Tag", "noindex, nofollow");
        }

        // Blank cultures are skipped, and for duplicate cultures (compared case-insensitively)
        // only the first entry is kept.
        foreach (var alternate in _seoContext
            .Alternates.Where(item => !string.IsNullOrWhiteSpace(item.Culture))
            .DistinctBy(item => item.Culture, StringComparer.OrdinalIgnoreCase))
        {
            var alternateUrl = ResolveUrl(alternate.Path, baseUrl);
            // An alternate whose path cannot be made absolute, such as one with no base URL or a
            // protocol-relative path, is left out entirely.
            if (string.IsNullOrWhiteSpace(alternateUrl))
            {
                continue;
            }

            Alternate(builder, alternate.Culture, alternateUrl);
            // The entry flagged as default, or whose culture matches the site default, is also
            // published as "x-default" with the same URL.
            if (
                alternate.IsDefault
                || string.Equals(
                    alternate.Culture,
                    site.DefaultCulture,
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                Alternate(builder, "x-default", alternateUrl);
            }
        }

        var previous = ResolveUrl(_seoContext.PreviousPath, baseUrl);
        if (!string.IsNullOrWhiteSpace(previous))
        {
            Link(builder, "prev", previous);
        }

        var next = ResolveUrl(_seoContext.NextPath, baseUrl);
        if (!string.IsNullOrWhiteSpace(next))
        {
            Link(builder, "next", next);
        }

        // Open Graph, Twitter cards and structured data are each switched on independently by site
        // settings.
        if (site.EnableOpenGraph)
        {
            AppendOpenGraph(
                builder,
                site,
                metadata,
                title,
                description,
                canonical,
                image,
                imageAlt
            );
        }

        if (site.EnableTwitterCards)
        {
            AppendTwitter(
                builder,
                site,
                metadata,
                title,
                description,
                twitterImage,
                imageAlt
            );
        }

        if (site.EnableStructuredData)
        {
            var graph = BuildStructuredData(
                site,
                metadata,
                title,
                description,
                canonical,
                image,
                imageAlt,
                baseUrl
            );
            if (graph.Count > 0)
            {
                // The nodes in the graph refer to one another by their "@id" values, so a single
                // script block carries the whole linked set.
                var structuredData = JsonSerializer.Serialize(
                    new Dictionary<string, object?>
                    {
                        ["@context"] = "https://schema.org",
                        ["@graph"] = graph,
                    },
                    JsonOptions
                );
                builder.Append(@"<script type=""application/ld+json"">")
                    .Append(structuredData)
                    .Append("</script>");
            }
        }

        // SetHtmlContent keeps the string from being encoded a second time; each value was already
        // encoded as it was appended.
        output.Content.SetHtmlContent(builder.ToString());
    }

    /// <summary>
    /// Open Graph title and description fall back to the page's resolved values; og:type is
    /// "article" only for article documents, and article dates, sections and tags are added only
    /// when article data is also present.
    /// </summary>
    private void AppendOpenGraph(
        StringBuilder builder,
        SiteSeoSettingsSnapshot site,
        SeoMetadata metadata,
        string title,
        string description,
        string? canonical,
        string? image,
        string imageAlt
    )
    {
        MetaIf(builder, "property", "og:title", First(metadata.OgTitle, title));
        MetaIf(
            builder,
            "property",
            "og:description",
            PlainText(First(metadata.OgDescription, description))
        );
        MetaIf(builder, "property", "og:url", canonical);
        MetaIf(builder, "property", "og:site_name", site.SiteName);
        Meta(
            builder,
            "property",
            "og:type",
            _seoContext.DocumentType == SeoDocumentType.Article ? "article" : "website"
        );

        // The locale comes from the current UI culture, with hyphens turned into underscores, so
        // "en-US" becomes "en_US"; the invariant culture has an empty name and yields no tag.
        var locale = CultureInfo.CurrentUICulture.Name;
        if (!string.IsNullOrWhiteSpace(locale))
        {
            Meta(builder, "property", "og:locale", locale.Replace('-', '_'));
        }

        // Every non-blank alternate culture is listed here, including ones whose path failed to
        // resolve and so produced no hreflang link.
        foreach (var alternate in _seoContext.Alternates
            .Select(item => item.Culture)
            .Where(culture => !string.IsNullOrWhiteSpace(culture))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Meta(builder, "property", "og:locale:alternate", alternate.Replace('-', '_'));
        }

        MetaIf(builder, "property", "og:image", image);
        MetaIf(builder, "property", "og:image:alt", imageAlt);

        if (
            _seoContext.DocumentType == SeoDocumentType.Article
            && _seoContext.Article is { } article
        )
        {
            MetaDate(builder, "article:published_time", article.PublishedOnUtc);
            MetaDate(builder, "article:modified_time", article.ModifiedOnUtc);
            foreach (var section in article.Sections.Where(value => !string.IsNullOrWhiteSpace(value)))
            {
                Meta(builder, "property", "article:section", section);
            }

            foreach (var keyword in article.Keywords.Where(value => !string.IsNullOrWhiteSpace(value)))
            {
                Meta(builder, "property", "article:tag", keyword);
            }
        }
    }

    /// <summary>
    /// Twitter values fall back from Twitter-specific fields to Open Graph fields to the page's own
    /// values; the card type must be on the editor's allowed list, otherwise it is chosen by
    /// whether an image exists.
    /// </summary>
    private static void AppendTwitter(
        StringBuilder builder,
        SiteSeoSettingsSnapshot site,
        SeoMetadata metadata,
        string title,
        string description,
        string? image,
        string imageAlt
    )
    {
        var cardType = metadata.TwitterCardType;
        if (
            string.IsNullOrWhiteSpace(cardType)
            || !SeoEditorModel.TwitterCardTypes.Contains(cardType)
        )
        {
            // With an image the larger card is used, without one the plain summary card.
            cardType = string.IsNullOrWhiteSpace(image) ? "summary" : "summary_large_image";
        }

        Meta(builder, "name", "twitter:card", cardType);
        MetaIf(builder, "name", "twitter:site", NormalizeTwitterHandle(site.TwitterSite));
        MetaIf(
            builder,
            "name",
            "twitter:title",
            First(metadata.TwitterTitle, metadata.OgTitle, title)
        );
        MetaIf(
            builder,
            "name",
            "twitter:description",
            PlainText(First(metadata.TwitterDescription, metadata.OgDescription, description))
        );
        MetaIf(builder, "name", "twitter:image", image);
        MetaIf(builder, "name", "twitter:image:alt", imageAlt);
    }

    /// <summary>
    /// Builds the JSON-LD nodes. Organization and WebSite nodes need a base URL, an Article node
    /// needs article data, and a WebPage node is always added. Ids are the base or canonical URL
    /// plus a fragment such as "#organization", and nodes point to each other through Reference.
    /// </summary>
    private List<object?> BuildStructuredData(
        SiteSeoSettingsSnapshot site,
        SeoMetadata metadata,
        string title,
        string description,
        string? canonical,
        string? image,
        string imageAlt,
        string? baseUrl
    )
    {
        var graph = new List<object?>();
        var organizationId = Anchor(baseUrl, "organization");
        var websiteId = Anchor(baseUrl, "website");
        var webPageId = Anchor(canonical, "webpage");

        // Without a base URL there is no site identity to anchor, so the organization and website
        // nodes are skipped and references to them disappear through CleanDictionary.
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            // Only "Person" and "Organization" are accepted; any other configured value becomes
            // "Organization".
            var organizationType =
                site.OrganizationType is "Person" or "Organization"
                    ? site.OrganizationType
                    : "Organization";
            graph.Add(
                CleanDictionary(
                    new()
                    {
                        ["@type"] = organizationType,
                        ["@id"] = organizationId,
                        ["name"] = First(site.OrganizationName, site.SiteName),
                        ["url"] = baseUrl,
                        ["logo"] = ResolveUrl(site.LogoUrl, baseUrl),
                    }
                )
            );
            graph.Add(
                CleanDictionary(
                    new()
                    {
                        ["@type"] = "WebSite",
                        ["@id"] = websiteId,
                        ["url"] = baseUrl,
                        ["name"] = site.SiteName,
                        ["description"] = PlainText(site.Tagline),
                        ["publisher"] = Reference(organizationId),
                        ["inLanguage"] = CultureInfo.CurrentUICulture.Name,
                        ["potentialAction"] = new Dictionary<string, object?>
                        {
                            ["@type"] = "SearchAction",
                            ["target"] = baseUrl.TrimEnd('/') + "/posts?s={search_term_string}",
                            ["query-input"] = "required name=search_term_string",
                        },
                    }
                )
            );
        }

        // The editor's chosen schema type wins only if it appears in the allowed list; otherwise
        // the document type decides.
        var schemaType = ResolveSchemaType(metadata.SchemaType, _seoContext.DocumentType);
        if (_seoContext.DocumentType == SeoDocumentType.Article && _seoContext.Article is { } article)
        {
            graph.Add(
                CleanDictionary(
                    new()
                    {
                        ["@type"] = schemaType,
                        ["@id"] = Anchor(canonical, "article"),
                        ["url"] = canonical,
                        ["headline"] = title,
                        ["description"] = description,
                        ["datePublished"] = article.PublishedOnUtc?.UtcDateTime.ToString(
                            "O",
                            CultureInfo.InvariantCulture
                        ),
                        ["dateModified"] = (article.ModifiedOnUtc ?? article.PublishedOnUtc)
                            ?.UtcDateTime
                            .ToString("O", CultureInfo.InvariantCulture),
                        ["author"] = string.IsNullOrWhiteSpace(article.AuthorName)
                            ? null
                            : CleanDictionary(
                                new()
                                {
                                    ["@type"] = "Person",
                                    ["name"] = article.AuthorName,
                                    ["url"] = ResolveUrl(article.AuthorPath, baseUrl),
                                }
                            ),
                        ["publisher"] = Reference(organizationId),
                        ["mainEntityOfPage"] = Reference(webPageId),
                        ["image"] = ImageObject(image, imageAlt),
                        ["articleSection"] = article.Sections,
                        ["keywords"] = article.Keywords.Count > 0
                            ? string.Join(", ", article.Keywords)
                            : metadata.FocusKeyphrase,
                        ["inLanguage"] = CultureInfo.CurrentUICulture.Name,
                    }
                )
            );
        }

        // For articles the page node is a plain "WebPage", since the chosen schema type already
        // sits on the article node; other documents put the schema type here.
        graph.Add(
            CleanDictionary(
                new()
                {
                    ["@type"] = _seoContext.DocumentType == SeoDocumentType.Article ? "WebPage" : schemaType,
                    ["@id"] = webPageId,
                    ["url"] = canonical,
                    ["name"] = title,
                    ["description"] = description,
                    ["isPartOf"] = Reference(websiteId),
                    ["primaryImageOfPage"] = ImageObject(image, imageAlt),
                    ["breadcrumb"] = _seoContext.Breadcrumbs.Count > 0
                        ? Reference(Anchor(canonical, "breadcrumb"))
                        : null,
                    ["inLanguage"] = CultureInfo.CurrentUICulture.Name,
                }
            )
        );

        // Breadcrumb positions are 1-based in list order, and items whose path cannot be resolved
        // simply omit "item".
        if (_seoContext.Breadcrumbs.Count > 0)
        {
            graph.Add(
                CleanDictionary(
                    new()
                    {
                        ["@type"] = "BreadcrumbList",
                        ["@id"] = Anchor(canonical, "breadcrumb"),
                        ["itemListElement"] = _seoContext
                            .Breadcrumbs.Select(
                                (item, index) =>
                                    CleanDictionary(
                                        new()
                                        {
                                            ["@type"] = "ListItem",
                                            ["position"] = index + 1,
                                            ["name"] = item.Name,
                                            ["item"] = ResolveUrl(item.Path, baseUrl),
                                        }
                                    )
                            )
                            .ToArray(),
                    }
                )
            );
        }

        // Nodes supplied through the context are appended as they are, without CleanDictionary.
        graph.AddRange(_seoContext.StructuredData);
        return graph;
    }

    /// <summary>
    /// Builds a comma-joined robots value. Disallowing search engines site-wide forces
    /// "noindex,nofollow" whatever the page says. With NoIndex and NoArchive set on an allowed site
    /// the result is "noindex,follow,noarchive". NoSnippet suppresses all max-* preview limits.
    /// </summary>
    private static void AppendRobots(
        StringBuilder builder,
        SeoMetadata metadata,
        bool allowSearchEngines
    )
    {
        var index = !allowSearchEngines || metadata.NoIndex;
        var values = new List<string>
        {
            index ? "noindex" : "index",
            !allowSearchEngines || metadata.NoFollow ? "nofollow" : "follow",
        };
        if (metadata.NoArchive)
        {
            values.Add("noarchive");
        }
        if (metadata.NoImageIndex)
        {
            values.Add("noimageindex");
        }
        if (metadata.NoSnippet)
        {
            values.Add("nosnippet");
        }
        else
        {
            if (metadata.MaxSnippet is { } maxSnippet)
            {
                values.Add($"max-snippet:{maxSnippet}");
            }
            if (metadata.MaxVideoPreview is { } maxVideoPreview)
            {
                values.Add($"max-video-preview:{maxVideoPreview}");
            }
            // A null MaxImagePreview is looked up as an empty string, so only values on the
            // editor's allowed list are written.
            if (SeoEditorModel.ImagePreviewValues.Contains(metadata.MaxImagePreview ?? string.Empty))
            {
                values.Add($"max-image-preview:{metadata.MaxImagePreview}");
            }
        }

        Meta(builder, "name", "robots", string.Join(',', values));
    }

    /// <summary>
    /// Returns the editor's choice only when it is on the allowed list; otherwise Article maps to
    /// "Article", Collection to "CollectionPage", Profile to "ProfilePage", and anything else to
    /// "WebPage".
    /// </summary>
    private static string ResolveSchemaType(string? selected, SeoDocumentType documentType)
    {
        if (
            !string.IsNullOrWhiteSpace(selected)
            && SeoEditorModel.SchemaTypes.Contains(selected)
        )
        {
            return selected;
        }

        return documentType switch
        {
            SeoDocumentType.Article => "Article",
            SeoDocumentType.Collection => "CollectionPage",
            SeoDocumentType.Profile => "ProfilePage",
            _ => "WebPage",
        };
    }

    /// <summary>
    /// Any kind not listed, including the context default, uses the site's default template.
    /// </summary>
    private static string ResolveTitleTemplate(
        SiteSeoSettingsSnapshot site,
        SeoTitleTemplateKind kind
    ) =>
        kind switch
        {
            SeoTitleTemplateKind.Post => site.PostTitleTemplate,
            SeoTitleTemplateKind.Page => site.PageTitleTemplate,
            SeoTitleTemplateKind.Archive => site.ArchiveTitleTemplate,
            SeoTitleTemplateKind.Home => site.HomeTitleTemplate,
            _ => site.DefaultTitleTemplate,
        };

    /// <summary>
    /// Placeholders are replaced case-insensitively, %title% first. Separator characters left at
    /// either end are trimmed, so "%title% %sep% %tagline%" with an empty tagline gives "Pricing |
    /// ", then "Pricing |" after collapsing, then "Pricing". A blank title returns null rather than
    /// just the site name.
    /// </summary>
    private static string ApplyTitleTemplate(
        string? title,
        string template,
        SiteSeoSettingsSnapshot site
    )
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        var resolved = (string.IsNullOrWhiteSpace(template) ? "%title%" : template)
            .Replace("%title%", title, StringComparison.OrdinalIgnoreCase)
            .Replace("%sitename%", site.SiteName, StringComparison.OrdinalIgnoreCase)
            .Replace("%tagline%", site.Tagline ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("%sep%", site.TitleSeparator, StringComparison.OrdinalIgnoreCase);
        return CollapseWhitespace(resolved).Trim([' ', '-', '—', '|', '·', '•']);
    }

    /// <summary>
    /// A configured URL counts only if it is absolute http or https with no user info; its query
    /// and fragment are dropped by rebuilding from authority and path. Otherwise the request's
    /// scheme, host and PathBase are used, and null is returned when there is no request.
    /// </summary>
    private static string? ResolveBaseUrl(string? configured, HttpRequest? request)
    {
        if (
            Uri.TryCreate(configured?.TrimEnd('/'), UriKind.Absolute, out var configuredUri)
            && (configuredUri.Scheme == Uri.UriSchemeHttp || configuredUri.Scheme == Uri.UriSchemeHttps)
            && string.IsNullOrEmpty(configuredUri.UserInfo)
        )
        {
            return configuredUri.GetLeftPart(UriPartial.Authority)
                + configuredUri.AbsolutePath.TrimEnd('/');
        }

        return request is null
            ? null
            : $"{request.Scheme}://{request.Host.ToUriComponent()}{request.PathBase}".TrimEnd('/');
    }

    /// <summary>
    /// Absolute http(s) URLs without user info are returned in normalized form. Any other scheme
    /// yields null. Root-relative paths are appended to the base URL. Protocol-relative "//" paths,
    /// backslashes, control characters and bare relative paths like "about" yield null.
    /// </summary>
    private static string? ResolveUrl(string? value, string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var candidate = value.Trim();
        // The leading-slash test comes first because on non-Windows platforms Uri.TryCreate
        // accepts "/path" as an absolute file URI.
        if (!candidate.StartsWith('/') && Uri.TryCreate(candidate, UriKind.Absolute, out var absolute))
        {
            return (
                    (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)
                    && string.IsNullOrEmpty(absolute.UserInfo)
                )
                ? absolute.AbsoluteUri
                : null;
        }

        return baseUrl is not null
            && candidate.StartsWith('/')
            && !candidate.StartsWith("//")
            && !candidate.Contains('\\')
            && !candidate.Any(char.IsControl)
            ? baseUrl.TrimEnd('/') + candidate
            : null;
    }

    private static string? RequestPath(HttpRequest? request) => request?.Path.Value;

    /// <summary>
    /// Drops null values, blank strings and empty arrays or collections so the JSON omits them; an
    /// empty nested dictionary is also a collection and is dropped.
    /// </summary>
    private static Dictionary<string, object?> CleanDictionary(
        Dictionary<string, object?> source
    ) =>
        source
            .Where(pair =>
                pair.Value switch
                {
                    null => false,
                    string text => !string.IsNullOrWhiteSpace(text),
                    Array array => array.Length > 0,
                    System.Collections.ICollection collection => collection.Count > 0,
                    _ => true,
                }
            )
            .ToDictionary(pair => pair.Key, pair => pair.Value);

    private static Dictionary<string, object?>? Reference(string? id) =>
        string.IsNullOrWhiteSpace(id) ? null : new Dictionary<string, object?> { ["@id"] = id };

    private static Dictionary<string, object?>? ImageObject(string? url, string? caption) =>
        string.IsNullOrWhiteSpace(url)
            ? null
            : CleanDictionary(
                new()
                {
                    ["@type"] = "ImageObject",
                    ["url"] = url,
                    ["caption"] = caption,
                }
            );

    /// <summary>
    /// Any existing fragment is removed first, so "page#top" with "webpage" becomes "page#webpage".
    /// </summary>
    private static string? Anchor(string? url, string anchor) =>
        string.IsNullOrWhiteSpace(url) ? null : url.Split('#')[0] + "#" + anchor;

    private static string NormalizeTwitterHandle(string? value)
    {
        var handle = value?.Trim();
        if (string.IsNullOrWhiteSpace(handle))
        {
            return null;
        }

        handle = handle.TrimStart('@');
        return handle.All(character => char.IsAsciiLetterOrDigit(character) || character == '_')
            ? "@" + handle
            : null;
    }

    private static string PlainText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var builder = new StringBuilder(value.Length);
        var insideTag = false;
        foreach (var character in value)
        {
            // Everything from '<' to the next '>' is dropped, and each '>' becomes a space so
            // words on either side of a tag stay apart. "<p>One</p><p>Two</p>" becomes "One Two".
            // Entities are decoded only after tags are removed, so an encoded "&lt;b&gt;" survives
            // as literal text instead of being stripped.
            if (character == '<')
            {
                insideTag = true;
            }
            else if (character == '>')
            {
                insideTag = false;
                builder.Append(' ');
            }
            else if (!insideTag)
            {
                builder.Append(character);
            }
        }

        // Input consisting only of tags, such as "<br>", ends as an empty string rather than null;
        // callers' blank checks then skip it.
        return CollapseWhitespace(WebUtility.HtmlDecode(builder.ToString()));
    }

    /// <summary>
    /// Leading whitespace is dropped because the flag is set only once something has been written,
    /// inner runs become one space, and trailing runs are never followed by a character, so "  a
    /// \n\t b  " becomes "a b".
    /// </summary>
    private static string CollapseWhitespace(string value)
    {
        var builder = new StringBuilder(value.Length);
        var previousWasWhitespace = false;
        foreach (var character in value)
        {
            if (char.IsWhiteSpace(character))
            {
                previousWasWhitespace = builder.Length > 0;
                continue;
            }

            if (previousWasWhitespace)
            {
                builder.Append(' ');
                previousWasWhitespace = false;
            }

            builder.Append(character);
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or null when all values are blank or none are
    /// given.
    /// </summary>
    private static string? First(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

    private static void MetaIf(StringBuilder builder, string keyAttribute, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            Meta(builder, keyAttribute, key, value);
        }
    }

    /// <summary>
    /// Dates are written in round-trip "O" format after conversion to UTC, so they always end in
    /// "Z".
    /// </summary>
    private static void MetaDate(StringBuilder builder, string property, DateTimeOffset? value)
    {
        if (value is not null)
        {
            Meta(
                builder,
                "property",
                property,
                value.Value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)
            );
        }
    }

    /// <summary>
    /// Only the content value is HTML-encoded; the attribute name and key are written exactly as
    /// passed.
    /// </summary>
    private static void Meta(StringBuilder builder, string keyAttribute, string key, string value) =>
        builder.Append("<meta ")
            .Append(keyAttribute)
            .Append("=\"")
            .Append(key)
            .Append("\" content=\"")
            .Append(Encode(value))
            .Append("\" />");

    private static void Link(StringBuilder builder, string relation, string url) =>
        builder.Append("<link rel=\"")
            .Append(relation)
            .Append("\" href=\"")
            .Append(Encode(url))
            .Append("\" />");

    private static void Alternate(StringBuilder builder, string culture, string url) =>
        builder.Append("<link rel=\"alternate\" hreflang=\"")
            .Append(Encode(culture))
            .Append("\" href=\"")
            .Append(Encode(url))
            .Append("\" />");

    /// <summary>
    /// The default encoder also turns characters outside Basic Latin into numeric references, so
    /// "é" becomes "&amp;#xE9;", which browsers decode back.
    /// </summary>
    private static string Encode(string value) => HtmlEncoder.Default.Encode(value);
}
