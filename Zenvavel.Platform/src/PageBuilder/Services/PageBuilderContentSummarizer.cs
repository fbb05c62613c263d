/*
 * Resolves which stored version of a page translation to read, loads its builder document and
 * walks every node depth-first, pulling text, headings, image references, alt texts and links out
 * of each node's JSON settings by key. Each node's findings go into a fresh WidgetFields and are
 * then folded into one page-wide Totals, which caps list sizes and text length. Only nodes of type
 * "widget" add plain text and keyed headings, while every node adds images, links and inline
 * headings. Media ids may then be resolved to one image URL, and the text is collapsed into a
 * summary with word and image counts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Web.PageBuilder;
using Zenvavel.Platform.Features.PageBuilder.Models;
namespace Zenvavel.Platform.Features.PageBuilder.Services;
/// <summary>
/// Reduces a page's builder tree to the plain text, headings, images and links it carries.
/// It walks the typed <see cref="PageBuilderNode"/> tree, so text inside arbitrary nesting is
/// still reached.
///
/// Widget settings hold no fixed keys (see <see cref="PageBuilderNode.Settings"/>), so this looks
/// at known content keys. A widget that names its fields differently contributes only what
/// matches those keys.
/// </summary>
public sealed partial class PageBuilderContentSummarizer : IPageBuilderContentSummarizer
{
    /// <summary>
    /// Caps on the page-wide totals: text stops growing once past MaxTextChars, each list stops
    /// accepting items at its limit, and MaxDepth bounds recursion into one node's settings JSON.
    /// </summary>
    private const int MaxTextChars = 200000;
    private const int MaxDepth = 12;
    private const int MaxImages = 200;
    private const int MaxLinks = 200;
    private const int MaxHeadings = 100;

    private readonly IPageBuilderContentAccessor _content;
    private readonly PageDocumentReader _reader;
    private readonly IWidgetMediaProvider _media;

    public PageBuilderContentSummarizer(
        IPageBuilderContentAccessor content,
        PageDocumentReader reader,
        IEnumerable<IWidgetMediaProvider> mediaProviders)
    {
        _content = content;
        _reader = reader;

        // Resolved once rather than per node.
        _media = mediaProviders.FirstOrDefault();
    }

    public async Task<PageBuilderContentSummary?> SummarizeAsync(
        Guid pageId,
        Guid pageTranslationId,
        bool preview,
        CancellationToken cancellationToken = default)
    {
        var reference = await _content.ResolveAsync(pageId, pageTranslationId, preview, cancellationToken)
            .ConfigureAwait(false);
        // A missing reference, or below a missing cached document, gives null, so callers can tell
        // a missing page from an empty one, whose summary has empty text and zero counts.
        if (reference is null)
        {
            return null;
        }

        var cached = await _reader.GetAsync(reference.VersionId, pageId, cancellationToken).ConfigureAwait(false);
        if (cached is null)
        {
            return null;
        }

        var totals = new Totals();
        // Walk yields each parent before its children, so text is appended in document order.
        foreach (var node in Walk(cached.Document.Nodes))
        {
            var isWidget = node.Type == "widget";
            if (isWidget)
            {
                totals.WidgetCount++;
            }

            // Settings that are a bare string or number are skipped, since the key-based routing
            // needs a property name.
            if (node.Settings.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            {
                // A fresh WidgetFields per node keeps IsHeading from leaking between nodes: a
                // "level" of h2 on one widget only turns that widget's "text" into a heading.
                var widget = new WidgetFields();
                Collect(node.Settings, widget, 0, key: null);
                totals.Merge(widget, isWidget);
            }
        }

        // A copy, so a resolved media URL lands only in the returned list and not in
        // totals.ImageUrls, which still feeds the image count below.
        var imageUrls = new List<string>(totals.ImageUrls);
        // Media ids are resolved only when no direct image URL was found at all and a media
        // provider was registered; at most five lookups run and at most one URL is added.
        if (imageUrls.Count == 0 && totals.MediaIds.Count > 0 && _media is not null)
        {
            // Resolving media is a query per id, so it is capped and stops at the first hit.
            foreach (var mediaId in totals.MediaIds.Take(5))
            {
                var resolved = await _media.FindAsync(mediaId, cancellationToken).ConfigureAwait(false);
                var url = resolved?.Url;
                if (url is { Length: > 0 })
                {
                    imageUrls.Add(url);
                    break;
                }
            }
        }

        // Whitespace runs collapse to single spaces, so WordCount is the number of space-separated
        // pieces: "Hello\n\n world " becomes "Hello world" and counts 2.
        var plainText = Whitespace().Replace(totals.Text.ToString(), " ").Trim();
        // Each URL and each media id counts as one image, resolved or not; ImagesWithoutAlt
        // subtracts the number of non-blank alt values, floored at zero, so 3 images and 1 alt
        // give 2 while 1 image and 4 alts give 0.
        var imageCount = totals.ImageUrls.Count + totals.MediaIds.Count;

        return new PageBuilderContentSummary
        {
            PlainText = plainText,
            Headings = totals.Headings,
            ImageUrls = imageUrls,
            InternalLinks = totals.InternalLinks,
            ExternalLinks = totals.ExternalLinks,
            WordCount = plainText.Length == 0 ? 0 : plainText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length,
            ImageCount = imageCount,
            ImagesWithoutAlt = Math.Max(0, imageCount - totals.AltCount),
            WidgetCount = totals.WidgetCount,
        };
    }

    /// <summary>
    /// Object properties pass their own name down as the key, while array items inherit the array's
    /// key, so both strings in "items": ["a", "b"] are consumed under "items". Numbers, booleans
    /// and nulls are ignored.
    /// </summary>
    private static void Collect(JsonElement element, WidgetFields widget, int depth, string? key)
    {
        // Top-level settings start at depth 0 and each object or array level adds one, so anything
        // nested more than 12 levels down is dropped silently.
        if (depth > MaxDepth)
        {
            // A guard against a malformed document, not a expected nesting depth.
            return;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    Collect(property.Value, widget, depth + 1, property.Name);
                }

                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    Collect(item, widget, depth + 1, key);
                }

                break;
            case JsonValueKind.String:
                Consume(element.GetString(), widget, key);
                break;
        }
    }

    /// <summary>
    /// Routes one string to a single bucket by its key, checked in a fixed order: heading level,
    /// image, alt, link, then text. A "level" that is not h1 to h6 falls through and, being in no
    /// key set, is dropped.
    /// </summary>
    private static void Consume(string? value, WidgetFields widget, string? key)
    {
        if (string.IsNullOrWhiteSpace(value) || key is null)
        {
            return;
        }

        // A "level" (h1...h6) marks the widget as a heading rather than being text itself.
        if (string.Equals(key, "level", StringComparison.OrdinalIgnoreCase) && HeadingLevel().IsMatch(value))
        {
            widget.IsHeading = true;
            return;
        }

        if (ImageKeys.Contains(key))
        {
            // Image keys may hold a media id or a URL; a GUID string becomes a media id, a
            // URL-shaped string a direct image, and anything else is dropped.
            if (Guid.TryParse(value, out var mediaId))
            {
                widget.MediaIds.Add(mediaId);
                return;
            }

            if (LooksLikeUrl(value))
            {
                widget.ImageUrls.Add(value);
            }

            return;
        }

        if (AltKeys.Contains(key))
        {
            // An alt is only counted, its text is not kept; blank alts never get here because of
            // the check at the top.
            widget.AltCount++;
            return;
        }

        if (LinkKeys.Contains(key))
        {
            if (!LooksLikeUrl(value))
            {
                return;
            }

            // Root-relative and fragment links count as internal, absolute http or https links as
            // external. Duplicates are kept as separate entries.
            if (value.StartsWith('/') || value.StartsWith('#'))
            {
                widget.InternalLinks.Add(value);
            }
            else
            {
                widget.ExternalLinks.Add(value);
            }

            return;
        }

        if (!TextKeys.Contains(key))
        {
            return;
        }

        // Tags are stripped for the stored text, but the href and heading patterns below run on
        // the raw value; a markup-only string such as "<a href='/x'></a>" has no visible text, so
        // it returns here and its link is never read.
        var plain = StripTags(value);
        if (plain.Length == 0)
        {
            return;
        }

        // Rich text may carry links and inline headings of its own.
        foreach (Match match in HtmlHref().Matches(value))
        {
            var href = match.Groups[1].Value;
            if (!LooksLikeUrl(href))
            {
                continue;
            }

            if (href.StartsWith('/') || href.StartsWith('#'))
            {
                widget.InternalLinks.Add(href);
            }
            else
            {
                widget.ExternalLinks.Add(href);
            }
        }

        foreach (Match match in HtmlHeading().Matches(value))
        {
            // Inner tags are stripped, so "<h2>Our <em>team</em></h2>" yields "Our team". These
            // inline headings are merged for every node type.
            var heading = StripTags(match.Groups[1].Value);
            if (heading.Length > 0)
            {
                widget.Headings.Add(heading);
            }
        }

        // The key travels with the text so Merge can later decide whether it is also a heading.
        widget.Texts.Add(new WidgetText(key, plain));
    }

    /// <summary>
    /// Only root-relative, fragment or absolute http(s) URLs. Anything else (such as "javascript:")
    /// is dropped.
    /// </summary>
    private static bool LooksLikeUrl(string value) =>
        value.Length <= 2048
        && (value.StartsWith('/')
            || value.StartsWith('#')
            || value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each tag becomes a space before whitespace collapses, so "a&lt;br&gt;b" gives "a b" rather
    /// than "ab".
    /// </summary>
    private static string StripTags(string value) =>
        Whitespace().Replace(Tags().Replace(value, " "), " ").Trim();

    /// <summary>
    /// Pre-order depth-first traversal built from nested iterators; nodes are produced lazily as
    /// the caller enumerates.
    /// </summary>
    private static IEnumerable<PageBuilderNode> Walk(IEnumerable<PageBuilderNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in Walk(node.Children))
            {
                yield return child;
            }
        }
    }

    /// <summary>Accumulates across the whole page, capping each list and the captured text.</summary>
    private sealed class Totals
    {
        public StringBuilder Text { get; } = new();
        public List<string> Headings { get; } = new();
        public List<string> ImageUrls { get; } = new();
        public List<Guid> MediaIds { get; } = new();
        public List<string> InternalLinks { get; } = new();
        public List<string> ExternalLinks { get; } = new();
        public int AltCount { get; set; }
        public int WidgetCount { get; set; }

        /// <summary>
        /// Lists are filled up to their caps in arrival order, so later nodes lose entries first.
        /// Inline headings are added before this widget's keyed headings.
        /// </summary>
        public void Merge(WidgetFields widget, bool isWidget)
        {
            AddBounded(ImageUrls, widget.ImageUrls, MaxImages);
            AddBounded(MediaIds, widget.MediaIds, MaxImages);
            AddBounded(InternalLinks, widget.InternalLinks, MaxLinks);
            AddBounded(ExternalLinks, widget.ExternalLinks, MaxLinks);
            AltCount += widget.AltCount;

            AddBounded(Headings, widget.Headings, MaxHeadings);

            if (!isWidget)
            {
                return;
            }

            foreach (var text in widget.Texts)
            {
                // The check runs before each append, so the text can overshoot MaxTextChars by the
                // last value added; once over, this widget's remaining texts and keyed headings
                // are skipped, as are those of every later widget.
                if (Text.Length > MaxTextChars)
                {
                    return;
                }

                // A text is a heading when its key is title, heading or subtitle, or when a
                // "level" of h1 to h6 marked the widget and the key is "text". It is appended to
                // the plain text as well.
                if ((HeadingKeys.Contains(text.Key) || (widget.IsHeading && string.Equals(text.Key, "text", StringComparison.OrdinalIgnoreCase))) && Headings.Count < MaxHeadings)
                {
                    Headings.Add(text.Value);
                }

                Text.Append(text.Value).Append(' ');
            }
        }

        /// <summary>
        /// Copies source items in order until target holds max; items past the cap are dropped, not
        /// swapped in.
        /// </summary>
        private static void AddBounded<T>(List<T> target, IReadOnlyList<T> source, int max)
        {
            foreach (var item in source)
            {
                if (target.Count >= max)
                {
                    return;
                }

                target.Add(item);
            }
        }
    }

    /// <summary>Text, images and links found in one widget's settings.</summary>
    private sealed class WidgetFields
    {
        public List<WidgetText> Texts { get; } = new();
        public List<string> Headings { get; } = new();
        public List<string> ImageUrls { get; } = new();
        public List<Guid> MediaIds { get; } = new();
        public List<string> InternalLinks { get; } = new();
        public List<string> ExternalLinks { get; } = new();
        public int AltCount { get; set; }
        public bool IsHeading { get; set; }
    }

    private sealed record WidgetText(string Key, string Value);

    /// <summary>
    /// Keys whose string values become summary text; matching ignores case, so "Title" and "TITLE"
    /// both match.
    /// </summary>
    private static readonly HashSet<string> TextKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "text", "textHtml", "html", "title", "heading", "subtitle", "eyebrow", "content", "body", "description",
        "descriptionHtml", "caption", "label", "quote", "author", "buttonText", "linkText", "excerpt", "name",
        "message", "answer", "question", "value",
    };

    /// <summary>
    /// A subset of TextKeys, so values under these keys are both text and headings.
    /// </summary>
    private static readonly HashSet<string> HeadingKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "title", "heading", "subtitle",
    };

    private static readonly HashSet<string> ImageKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "mediaId", "image", "imageUrl", "src", "backgroundImage", "logo", "poster", "thumbnail",
    };

    private static readonly HashSet<string> AltKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "alt", "altText", "imageAlt",
    };

    private static readonly HashSet<string> LinkKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "url", "href", "link", "buttonUrl", "linkUrl",
    };

    [GeneratedRegex("<[^>]+>", RegexOptions.CultureInvariant)]
    private static partial Regex Tags();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();

    [GeneratedRegex("^h[1-6]$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex HeadingLevel();

    /// <summary>
    /// Captures a single- or double-quoted href value; an unquoted href is not matched.
    /// </summary>
    [GeneratedRegex("href\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex HtmlHref();

    /// <summary>
    /// Lazy and single-line, so each match runs to the first closing heading tag even across line
    /// breaks.
    /// </summary>
    [GeneratedRegex("<h[1-6][^>]*>(.*?)</h[1-6]>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex HtmlHeading();
}
