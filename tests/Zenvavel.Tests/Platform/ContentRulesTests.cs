/*
 * Host-free unit tests of content rules: slug generation, clamping of archive pagination,
 * sanitizing of menu links, and rendering of one PostFeedDocument as RSS, Atom and JSON.
 */
using System.Text.Json;
using System.Xml.Linq;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Platform.Features.Menus.Services;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Services;

namespace Zenvavel.Tests.Platform;

public sealed class ContentRulesTests
{
    /// <summary>
    /// The zero-width non-joiner becomes a hyphen. Punctuation and outer spaces are dropped and
    /// letters are lowercased. Runs of spaces, hyphens and underscores collapse to one hyphen, and
    /// input with no letters or digits gives an empty slug.
    /// </summary>
    [Theory]
    [InlineData("درباره\u200Cی ما", "درباره-ی-ما")]
    [InlineData("  Hello, World!  ", "hello-world")]
    [InlineData("a -- b__c", "a-b-c")]
    [InlineData("?!", "")]
    public void Slugs_keep_letters_and_digits_and_join_words_with_single_hyphens(string input, string expected)
        => Assert.Equal(expected, Slug.Generate(input));

    [Fact]
    public void Archive_pages_are_clamped_to_the_cap_and_an_empty_archive_shows_its_one_page()
    {
        // 25 items give 3 pages, since 12 per page rounds up from 2.08, and 100 is the page cap.
        var calculator = new PostArchivePaginationCalculator(12, 100);

        // An archive with no items still reports page 1 of 1.
        var empty = calculator.Calculate(5, 0);
        Assert.Equal((1, 1, false, false), (empty.CurrentPage, empty.TotalPages, empty.HasPreviousPage, empty.HasNextPage));
        // A requested page past the end is kept (page 9 of 3), with a previous page and no next.
        var past = calculator.Calculate(9, 25);
        Assert.Equal((9, 3, true, false), (past.CurrentPage, past.TotalPages, past.HasPreviousPage, past.HasNextPage));
        // A negative page is raised to 1.
        Assert.Equal(1, calculator.Calculate(-4, 25).CurrentPage);
        // int.MaxValue items would need far more pages; both the total and the current page stop
        // at the cap of 100.
        var capped = calculator.Calculate(int.MaxValue, int.MaxValue);
        Assert.Equal((100, 100), (capped.CurrentPage, capped.TotalPages));
    }

    [Fact]
    public void Menu_links_keep_site_and_web_addresses_and_drop_script_schemes_and_foreign_hosts()
    {
        Assert.Equal("/about?x=1", MenuLinkSanitizer.Url(" /about?x=1 "));
        Assert.Equal("https://example.org/a", MenuLinkSanitizer.Url("https://example.org/a"));
        Assert.Equal("mailto:a@b.c", MenuLinkSanitizer.Url("mailto:a@b.c"));
        // Addresses starting with // or /\ lead to another host and give null.
        Assert.Null(MenuLinkSanitizer.Url("//evil.example/x"));
        Assert.Null(MenuLinkSanitizer.Url("/\\evil.example"));
        // Token removes quotes, = and <, so "onclick=x" becomes onclickx while the class words
        // stay.
        Assert.Equal("btn onclickx btn-primary", MenuLinkSanitizer.Token("btn \"onclick=x\" btn-primary<", 256));
        // Text trims first and then cuts to the limit; whitespace alone gives null.
        Assert.Equal("abc", MenuLinkSanitizer.Text("  abcdef ", 3));
        Assert.Null(MenuLinkSanitizer.Text("   ", 10));
    }

    [Fact]
    public void Feeds_render_every_item_in_rss_atom_and_json_and_protected_items_carry_no_content()
    {
        var published = DateTimeOffset.Parse("2026-03-01T10:00:00Z");
        // The title with < and & checks that the feeds escape and round-trip it.
        var document = new PostFeedDocument("Site <&>", "Tagline", "https://site.test/", "https://site.test/feed", "fa-IR",
        [
            new PostFeedItem(Guid.NewGuid(), "First", "https://site.test/blog/first", "<p>Summary</p>", "<p>Body</p>", "Author",
                published, published.AddHours(1), ["News"]),
            new PostFeedItem(Guid.NewGuid(), "Locked", "https://site.test/blog/locked", null, null, null, published, published, []),
        ], published.AddHours(1), "\"tag\"");

        var rss = XDocument.Parse(System.Text.Encoding.UTF8.GetString(PostFeedFormatter.Rss(document)));
        Assert.Equal("Site <&>", rss.Root!.Element("channel")!.Element("title")!.Value);
        Assert.Equal(["First", "Locked"], rss.Descendants("item").Select(item => item.Element("title")!.Value));
        // An item without a summary gets no description element.
        Assert.Null(rss.Descendants("item").Last().Element("description"));

        XNamespace atom = "http://www.w3.org/2005/Atom";
        var feed = XDocument.Parse(System.Text.Encoding.UTF8.GetString(PostFeedFormatter.Atom(document)));
        Assert.Equal(2, feed.Root!.Elements(atom + "entry").Count());
        // An entry with no author takes the feed's title as its author name.
        Assert.Equal("Site <&>", feed.Root.Elements(atom + "entry").Last().Element(atom + "author")!.Element(atom + "name")!.Value);

        using var json = JsonDocument.Parse(PostFeedFormatter.Json(document));
        var items = json.RootElement.GetProperty("items");
        Assert.Equal("<p>Body</p>", items[0].GetProperty("content_html").GetString());
        // JSON gives an empty content_html, not null, for an item without content.
        Assert.Equal(string.Empty, items[1].GetProperty("content_html").GetString());
    }
}
