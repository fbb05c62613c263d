/*
 * Turns a guide article's block list into one HTML string plus a heading outline. It walks the
 * blocks in order, dispatching on each block's type string to a writer that appends to a shared
 * StringBuilder. Free-form HTML fields pass through a single HtmlSanitizer set up in the
 * constructor, and plain text fields go through HtmlEncoder. Media blocks refer to assets by Guid,
 * which become URLs under a base path supplied by the caller. Headings get sequential ids that are
 * collected into the outline, so the caller can build a table of contents that links to them.
 */
using System.Globalization;
using System.Text;
using Ganss.Xss;
using Zenvavel.Framework.Core.Guides;

namespace Zenvavel.Framework.Web.Guides;

/// <summary>
/// Renders a structured guide document to sanitized gallery HTML. Inline HTML fragments are sanitized;
/// all other text is HTML-encoded.
/// </summary>
public sealed class GuideHtmlRenderer
{
    /// <summary>
    /// One sanitizer serves every inline HTML fragment. It is built once per renderer with a fixed
    /// allow-list, and each Render call reuses the same configuration and post-processing hook.
    /// </summary>
    private readonly HtmlSanitizer _inline;

    public GuideHtmlRenderer()
    {
        // Only a few formatting tags plus links are allowed. href is the only attribute kept, and
        // because it is listed as a URI attribute its scheme is limited to http or https. style is
        // not an allowed attribute, and the empty CSS property and at-rule sets permit no CSS.
        _inline = new HtmlSanitizer(new HtmlSanitizerOptions
        {
            AllowedTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "b", "strong", "i", "em", "u", "s", "code", "mark", "br", "a" },
            AllowedAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "href" },
            AllowedSchemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "http", "https" },
            AllowedCssProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            AllowedAtRules = new HashSet<AngleSharp.Css.Dom.CssRuleType>(),
            UriAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "href" },
        });

        // Runs on each node after sanitizing, and changes only anchors.
        _inline.PostProcessNode += (_, args) =>
        {
            if (args.Node is not AngleSharp.Html.Dom.IHtmlAnchorElement anchor)
            {
                return;
            }

            var href = anchor.GetAttribute("href");
            // An anchor whose href is missing or blank keeps the element but loses the attribute.
            if (string.IsNullOrWhiteSpace(href))
            {
                anchor.RemoveAttribute("href");
                return;
            }

            // Links other than in-page fragments such as #part open in a new tab. rel noopener
            // noreferrer stops the opened page from reaching back through window.opener and from
            // receiving a Referer header.
            if (!href.StartsWith('#'))
            {
                anchor.SetAttribute("target", "_blank");
                anchor.SetAttribute("rel", "noopener noreferrer");
            }
        };
    }

    /// <summary>
    /// Requires a non-null article and a non-blank base path. Trailing slashes are removed so asset
    /// URLs join with a single slash; for example, "/x/asset/" becomes "/x/asset". Returns the
    /// concatenated HTML and the outline in document order.
    /// </summary>
    public RenderedGuide Render(GuideArticle article, string assetBasePath)
    {
        ArgumentNullException.ThrowIfNull(article);
        ArgumentException.ThrowIfNullOrWhiteSpace(assetBasePath);

        var builder = new StringBuilder(4096);
        var outline = new List<GuideOutlineEntry>();
        // This counter is passed to RenderHeading by ref, so heading ids run pg-s1, pg-s2 and so
        // on across the whole article. Empty headings that are skipped do not use up a number.
        var headingIndex = 0;
        var basePath = assetBasePath.TrimEnd('/');

        foreach (var block in article.Blocks)
        {
            // Type strings are matched exactly and case-sensitively. A block whose type is null or
            // unlisted is omitted without error.
            switch (block.Type)
            {
                case "heading":
                    RenderHeading(builder, outline, block, ref headingIndex);
                    break;
                case "paragraph":
                    // A blank fragment gives null, and sanitizing can also leave an empty string.
                    // In either case AppendIfContent drops the paragraph entirely.
                    AppendIfContent(builder, "<p class=\"pg-p\">", Inline(block.Html), "</p>");
                    break;
                case "image":
                    RenderImage(builder, block, basePath);
                    break;
                case "video":
                    RenderVideo(builder, block, basePath);
                    break;
                case "note":
                    RenderNote(builder, block);
                    break;
                case "list":
                    RenderList(builder, block);
                    break;
                case "steps":
                    RenderSteps(builder, block);
                    break;
                case "code":
                    RenderCode(builder, block);
                    break;
                case "divider":
                    builder.Append("<hr class=\"pg-divider\" />");
                    break;
            }
        }

        return new RenderedGuide(builder.ToString(), outline);
    }

    /// <summary>
    /// Levels are clamped to 2..4, and 0 counts as 2. So level 1 renders as h2, level 6 as h4, and
    /// h1 is never emitted. The same trimmed text is encoded into the heading and stored in the
    /// outline.
    /// </summary>
    private void RenderHeading(StringBuilder builder, List<GuideOutlineEntry> outline, GuideBlock block, ref int headingIndex)
    {
        var text = block.Text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var level = Math.Clamp(block.Level == 0 ? 2 : block.Level, 2, 4);
        // Pre-increment gives the first heading pg-s1. Invariant culture formats the number as
        // plain ASCII digits.
        var id = "pg-s" + (++headingIndex).ToString(CultureInfo.InvariantCulture);
        outline.Add(new GuideOutlineEntry(id, text, level));
        builder.Append("<h").Append(level).Append(" class=\"pg-h pg-h").Append(level).Append("\" id=\"").Append(id).Append("\">")
            .Append(Encode(text)).Append("</h").Append(level).Append('>');
    }

    /// <summary>
    /// An image block without an asset id writes nothing. The URL and alt text are HTML-encoded for
    /// the attribute context, and a missing alt becomes an empty alt attribute.
    /// </summary>
    private void RenderImage(StringBuilder builder, GuideBlock block, string basePath)
    {
        if (block.AssetId is not { } id)
        {
            return;
        }

        builder.Append("<figure class=\"pg-figure\">")
            .Append("<img class=\"pg-image\" loading=\"lazy\" decoding=\"async\" src=\"")
            .Append(Encode(AssetUrl(basePath, id))).Append("\" alt=\"")
            .Append(Encode(block.Alt?.Trim() ?? string.Empty)).Append("\" />");
        AppendCaption(builder, block.Caption);
        builder.Append("</figure>");
    }

    /// <summary>
    /// Follows the same asset-id rule as images. The optional poster is another asset id resolved
    /// under the same base path, and the caption follows the video inside the figure.
    /// </summary>
    private void RenderVideo(StringBuilder builder, GuideBlock block, string basePath)
    {
        if (block.AssetId is not { } id)
        {
            return;
        }

        builder.Append("<figure class=\"pg-figure pg-figure-video\">")
            .Append("<video class=\"pg-video\" controls preload=\"metadata\" playsinline");
        if (block.PosterAssetId is { } poster)
        {
            builder.Append(" poster=\"").Append(Encode(AssetUrl(basePath, poster))).Append('"');
        }

        // The span inside video is fallback content, shown only by browsers that cannot play the
        // element.
        builder.Append("><source src=\"").Append(Encode(AssetUrl(basePath, id))).Append("\" />")
            .Append("<span class=\"pg-video-fallback\">مرورگر شما پخش ویدیو را پشتیبانی نمی‌کند.</span>")
            .Append("</video>");
        AppendCaption(builder, block.Caption);
        builder.Append("</figure>");
    }

    /// <summary>
    /// A note is written when it has a title or a non-empty sanitized body. The tone passes through
    /// GuideNoteTones.Normalize before it becomes a CSS class suffix.
    /// </summary>
    private void RenderNote(StringBuilder builder, GuideBlock block)
    {
        var html = Inline(block.Html);
        var title = block.Title?.Trim();
        if (string.IsNullOrEmpty(html) && string.IsNullOrEmpty(title))
        {
            return;
        }

        builder.Append("<aside class=\"pg-note pg-note-").Append(GuideNoteTones.Normalize(block.Tone)).Append("\">");
        if (!string.IsNullOrEmpty(title))
        {
            builder.Append("<p class=\"pg-note-title\">").Append(Encode(title)).Append("</p>");
        }

        if (!string.IsNullOrEmpty(html))
        {
            builder.Append("<div class=\"pg-note-body\">").Append(html).Append("</div>");
        }

        builder.Append("</aside>");
    }

    private void RenderList(StringBuilder builder, GuideBlock block)
    {
        var items = block.Items;
        if (items == null || items.Count == 0)
        {
            return;
        }

        var tag = block.Ordered ? "ol" : "ul";
        builder.Append('<').Append(tag).Append(" class=\"pg-list\">");
        foreach (var item in items)
        {
            // Sanitized HTML takes precedence, and the title is used only when Html is blank. If
            // sanitizing leaves an empty string, the title is not consulted and the item is
            // skipped. The list element itself is still written even when every item is skipped.
            var content = Inline(item.Html) ?? Encode(item.Title?.Trim() ?? string.Empty);
            if (content.Length > 0)
            {
                builder.Append("<li>").Append(content).Append("</li>");
            }
        }

        builder.Append("</").Append(tag).Append('>');
    }

    /// <summary>
    /// Each step needs a non-empty trimmed title, and items without one are skipped even if they
    /// have body HTML. The body div appears only when sanitized HTML remains.
    /// </summary>
    private void RenderSteps(StringBuilder builder, GuideBlock block)
    {
        var items = block.Items;
        if (items == null || items.Count == 0)
        {
            return;
        }

        builder.Append("<ol class=\"pg-steps\">");
        foreach (var item in items)
        {
            var title = item.Title?.Trim();
            if (string.IsNullOrEmpty(title))
            {
                continue;
            }

            builder.Append("<li class=\"pg-step\"><p class=\"pg-step-title\">").Append(Encode(title)).Append("</p>");
            var html = Inline(item.Html);
            if (!string.IsNullOrEmpty(html))
            {
                builder.Append("<div class=\"pg-step-body\">").Append(html).Append("</div>");
            }

            builder.Append("</li>");
        }

        builder.Append("</ol>");
    }

    /// <summary>
    /// Code text is encoded without trimming, so indentation and line breaks survive inside pre.
    /// dir=ltr keeps code left-to-right regardless of the surrounding text direction.
    /// </summary>
    private static void RenderCode(StringBuilder builder, GuideBlock block)
    {
        var text = block.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        builder.Append("<div class=\"pg-code\" dir=\"ltr\">");
        if (!string.IsNullOrWhiteSpace(block.Language))
        {
            builder.Append("<span class=\"pg-code-lang\">").Append(Encode(block.Language)).Append("</span>");
        }

        builder.Append("<pre><code>").Append(Encode(text)).Append("</code></pre></div>");
    }

    /// <summary>
    /// Captions are trimmed and encoded. A null or blank caption adds nothing.
    /// </summary>
    private static void AppendCaption(StringBuilder builder, string caption)
    {
        var text = caption?.Trim();
        if (!string.IsNullOrEmpty(text))
        {
            builder.Append("<figcaption class=\"pg-caption\">").Append(Encode(text)).Append("</figcaption>");
        }
    }

    private static void AppendIfContent(StringBuilder builder, string open, string content, string close)
    {
        if (!string.IsNullOrEmpty(content))
        {
            builder.Append(open).Append(content).Append(close);
        }
    }

    /// <summary>
    /// Joins the trimmed base with the Guid in D format, which is 32 hex digits grouped 8-4-4-4-12
    /// with hyphens.
    /// </summary>
    private static string AssetUrl(string basePath, Guid assetId) => basePath + "/" + assetId.ToString("D", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for null, empty or whitespace input. This lets callers tell "no HTML given"
    /// apart from sanitized output that came out empty.
    /// </summary>
    private string Inline(string html) => string.IsNullOrWhiteSpace(html) ? null : _inline.Sanitize(html);

    /// <summary>
    /// HtmlEncoder.Default escapes markup characters. It also writes characters outside Basic Latin
    /// as numeric character references.
    /// </summary>
    private static string Encode(string value) => System.Text.Encodings.Web.HtmlEncoder.Default.Encode(value);
}
