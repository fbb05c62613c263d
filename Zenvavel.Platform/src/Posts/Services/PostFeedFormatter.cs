using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml;
using Zenvavel.Platform.Features.Posts.Models;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>Writes a feed document as RSS 2.0, Atom 1.0 or JSON Feed 1.1, UTF-8 without a BOM.</summary>
public static class PostFeedFormatter
{
    private static readonly XmlWriterSettings XmlSettings = new() { Encoding = new UTF8Encoding(false), Async = false };

    public static byte[] Rss(PostFeedDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return WriteXml(writer =>
        {
            writer.WriteStartElement("rss");
            writer.WriteAttributeString("version", "2.0");
            writer.WriteAttributeString("xmlns", "atom", null, "http://www.w3.org/2005/Atom");
            writer.WriteAttributeString("xmlns", "dc", null, "http://purl.org/dc/elements/1.1/");
            writer.WriteAttributeString("xmlns", "content", null, "http://purl.org/rss/1.0/modules/content/");
            writer.WriteStartElement("channel");
            writer.WriteElementString("title", document.Title);
            writer.WriteElementString("link", document.HomeUrl);
            writer.WriteElementString("description", document.Description);
            writer.WriteElementString("language", document.Language);
            writer.WriteElementString("lastBuildDate", document.LastModifiedUtc.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteStartElement("atom", "link", "http://www.w3.org/2005/Atom");
            writer.WriteAttributeString("href", document.FeedUrl);
            writer.WriteAttributeString("rel", "self");
            writer.WriteAttributeString("type", "application/rss+xml");
            writer.WriteEndElement();
            foreach (var item in document.Items)
            {
                writer.WriteStartElement("item");
                writer.WriteElementString("title", item.Title);
                writer.WriteElementString("link", item.Url);
                writer.WriteStartElement("guid");
                writer.WriteAttributeString("isPermaLink", "false");
                writer.WriteString(item.Id.ToString());
                writer.WriteEndElement();
                writer.WriteElementString("pubDate", item.PublishedOnUtc.ToString("R", CultureInfo.InvariantCulture));
                if (!string.IsNullOrEmpty(item.AuthorName))
                    writer.WriteElementString("dc", "creator", "http://purl.org/dc/elements/1.1/", item.AuthorName);
                foreach (var category in item.Categories)
                    writer.WriteElementString("category", category);
                if (item.SummaryHtml is not null)
                    writer.WriteElementString("description", item.SummaryHtml);
                if (item.ContentHtml is not null)
                    writer.WriteElementString("content", "encoded", "http://purl.org/rss/1.0/modules/content/", item.ContentHtml);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        });
    }

    public static byte[] Atom(PostFeedDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        const string ns = "http://www.w3.org/2005/Atom";
        return WriteXml(writer =>
        {
            writer.WriteStartElement("feed", ns);
            writer.WriteAttributeString("xml", "lang", null, document.Language);
            writer.WriteElementString("title", ns, document.Title);
            if (!string.IsNullOrEmpty(document.Description))
                writer.WriteElementString("subtitle", ns, document.Description);
            writer.WriteElementString("id", ns, document.FeedUrl);
            writer.WriteElementString("updated", ns, XmlDate(document.LastModifiedUtc));
            WriteLink(writer, ns, document.HomeUrl, "alternate");
            WriteLink(writer, ns, document.FeedUrl, "self");
            foreach (var item in document.Items)
            {
                writer.WriteStartElement("entry", ns);
                writer.WriteElementString("title", ns, item.Title);
                writer.WriteElementString("id", ns, "urn:uuid:" + item.Id);
                WriteLink(writer, ns, item.Url, "alternate");
                writer.WriteElementString("published", ns, XmlDate(item.PublishedOnUtc));
                writer.WriteElementString("updated", ns, XmlDate(item.ModifiedOnUtc));
                // Atom requires an author; entries without one take the feed title.
                writer.WriteStartElement("author", ns);
                writer.WriteElementString("name", ns, item.AuthorName ?? document.Title);
                writer.WriteEndElement();
                foreach (var category in item.Categories)
                {
                    writer.WriteStartElement("category", ns);
                    writer.WriteAttributeString("term", category);
                    writer.WriteEndElement();
                }
                WriteHtml(writer, ns, "summary", item.SummaryHtml);
                WriteHtml(writer, ns, "content", item.ContentHtml);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        });
    }

    public static byte[] Json(PostFeedDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("version", "https://jsonfeed.org/version/1.1");
            writer.WriteString("title", document.Title);
            writer.WriteString("home_page_url", document.HomeUrl);
            writer.WriteString("feed_url", document.FeedUrl);
            if (!string.IsNullOrEmpty(document.Description))
                writer.WriteString("description", document.Description);
            writer.WriteString("language", document.Language);
            writer.WriteStartArray("items");
            foreach (var item in document.Items)
            {
                writer.WriteStartObject();
                writer.WriteString("id", item.Id.ToString());
                writer.WriteString("url", item.Url);
                writer.WriteString("title", item.Title);
                // JSON Feed requires content; a protected entry carries an empty body.
                writer.WriteString("content_html", item.ContentHtml ?? item.SummaryHtml ?? string.Empty);
                if (item.SummaryHtml is not null)
                    writer.WriteString("summary", item.SummaryHtml);
                writer.WriteString("date_published", XmlDate(item.PublishedOnUtc));
                writer.WriteString("date_modified", XmlDate(item.ModifiedOnUtc));
                if (!string.IsNullOrEmpty(item.AuthorName))
                {
                    writer.WriteStartArray("authors");
                    writer.WriteStartObject();
                    writer.WriteString("name", item.AuthorName);
                    writer.WriteEndObject();
                    writer.WriteEndArray();
                }
                if (item.Categories.Count > 0)
                {
                    writer.WriteStartArray("tags");
                    foreach (var category in item.Categories)
                        writer.WriteStringValue(category);
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    private static byte[] WriteXml(Action<XmlWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, XmlSettings))
        {
            writer.WriteStartDocument();
            write(writer);
            writer.WriteEndDocument();
        }
        return stream.ToArray();
    }

    private static void WriteLink(XmlWriter writer, string ns, string href, string rel)
    {
        writer.WriteStartElement("link", ns);
        writer.WriteAttributeString("rel", rel);
        writer.WriteAttributeString("href", href);
        writer.WriteEndElement();
    }

    private static void WriteHtml(XmlWriter writer, string ns, string name, string? html)
    {
        if (html is null)
            return;
        writer.WriteStartElement(name, ns);
        writer.WriteAttributeString("type", "html");
        writer.WriteString(html);
        writer.WriteEndElement();
    }

    private static string XmlDate(DateTimeOffset value)
        => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
