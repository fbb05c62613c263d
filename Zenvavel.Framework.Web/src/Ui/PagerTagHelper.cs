/*
 * Renders a pager as a nav element wrapping a list of page links, or renders nothing when there is
 * at most one page. VisiblePages chooses which page numbers to show. An ellipsis item goes
 * wherever two shown numbers skip pages. Each link is the current request path plus a query from
 * BuildQuery that keeps the other query values and swaps in the page number.
 */
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace Zenvavel.Framework.Web.Ui;

[HtmlTargetElement("zenvavel-pager", TagStructure = TagStructure.WithoutEndTag)]
public sealed class PagerTagHelper : TagHelper
{
    [ViewContext, HtmlAttributeNotBound]
    public ViewContext ViewContext { get; set; } = null!;

    [HtmlAttributeName("total-pages")]
    public int TotalPages { get; set; }
    public int Page { get; set; } = 1;
    public string Parameter { get; set; } = "page";

    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Zero, negative or single-page totals produce no markup at all.
        if (TotalPages <= 1) { output.SuppressOutput(); return; }
        var request = ViewContext.HttpContext.Request;
        var html = new StringBuilder("<ul class=\"pagination pagination-sm mb-0\">");
        var pages = VisiblePages(Page, TotalPages);
        // Zero means no link has been written yet, so no ellipsis can come before the first page.
        var previous = 0;
        foreach (var index in pages)
        {
            if (previous > 0 && index - previous > 1) html.Append("<li class=\"page-item disabled\" aria-hidden=\"true\"><span class=\"page-link\">…</span></li>");
            // The whole path and query is HTML-encoded because it goes inside the href attribute.
            var url = HtmlEncoder.Default.Encode(request.PathBase + request.Path + BuildQuery(request.Query, index, Parameter));
            var active = index == Page ? " active" : string.Empty;
            var current = index == Page ? " aria-current=\"page\"" : string.Empty;
            html.Append($"<li class=\"page-item{active}\"><a class=\"page-link\" href=\"{url}\"{current}>{index}</a></li>");
            previous = index;
        }
        html.Append("</ul>");
        output.TagName = "nav";
        output.TagMode = TagMode.StartTagAndEndTag;
        output.Attributes.SetAttribute("class", "mt-3");
        output.Attributes.SetAttribute("aria-label", "pagination");
        output.Content.SetHtmlContent(html.ToString());
    }

    private static IReadOnlyList<int> VisiblePages(int current, int total)
    {
        var set = new SortedSet<int> { 1, total };
        // Adds the current page and up to two pages on each side, clamped to 1..total. With
        // current 5 and total 10 the set is 1,3,4,5,6,7,10, which renders as 1 … 3 to 7 … 10. A
        // current page beyond total adds nothing, so only 1 and total are shown.
        for (var index = Math.Max(1, current - 2); index <= Math.Min(total, current + 2); index++) set.Add(index);
        return set.ToArray();
    }

    private static QueryString BuildQuery(IQueryCollection query, int page, string parameter)
    {
        // A blank parameter name falls back to "page". The old page key and any replyTo entries
        // are dropped, ignoring case. A key with several values becomes one pair per value, and
        // the new page number is appended last.
        var key = string.IsNullOrWhiteSpace(parameter) ? "page" : parameter.Trim();
        return QueryString.Create(query.Where(pair => !string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase) && !string.Equals(pair.Key, "replyTo", StringComparison.OrdinalIgnoreCase)).SelectMany(pair => pair.Value.Select(value => new KeyValuePair<string, string>(pair.Key, value!))).Append(new KeyValuePair<string, string>(key, page.ToString())).ToList());
    }
}
