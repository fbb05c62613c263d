using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.TagHelpers;
using System.Text.Encodings.Web;

namespace Zenvavel.Framework.Web.Ui;

/// <summary>
/// Renders a sortable table column header. Toggles ascending → descending →
/// ascending on each click, resets to page 1, preserves any other filters,
/// and shows an up/down arrow on the active column.
/// </summary>
[HtmlTargetElement("th", Attributes = "sort-key")]
public sealed class SortHeaderTagHelper : TagHelper
{
    [ViewContext, HtmlAttributeNotBound]
    public ViewContext ViewContext { get; set; } = null!;

    [HtmlAttributeName("sort-key")]
    public string SortKey { get; set; } = string.Empty;

    /// <inheritdoc />
    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Drop the host-only attribute so it does not leak into the rendered markup.
        output.Attributes.RemoveAll("sort-key");

        var request = ViewContext.HttpContext.Request;
        var currentSort = request.Query["sort"].ToString();
        var currentDesc = string.Equals(
            request.Query["sortDesc"].ToString(), "true", StringComparison.OrdinalIgnoreCase);
        var isActive = string.Equals(currentSort, SortKey, StringComparison.OrdinalIgnoreCase);
        // Clicking the active ascending column gives descending, and the active descending column
        // goes back to ascending. Any other column always starts ascending.
        var descending = isActive && !currentDesc;

        // PathBase is included so the link still works when the site is mounted under a sub-path.
        var href = request.PathBase + request.Path + BuildQuery(request.Query, SortKey, descending);
        // The arrow shows the current order, not the order the link will apply.
        var indicator = isActive ? (currentDesc ? " ↓" : " ↑") : string.Empty;
        // The child content is inserted without encoding, so it must already be safe HTML. Only
        // the href is encoded.
        var inner = (await output.GetChildContentAsync()).GetContent();

        output.Content.SetHtmlContent($"""
            <a href="{HtmlEncoder.Default.Encode(href)}" class="text-decoration-none text-reset">{inner}{indicator}</a>
            """);
    }

    /// <summary>
    /// Builds the toggled URL's query string: every existing key except
    /// <c>sort</c>, <c>sortDesc</c>, and <c>page</c> is preserved (filters,
    /// search, columns, etc.), and the new sort descriptor lands last with
    /// <c>page</c> reset to 1. Multi-value keys are preserved as repeated
    /// values so a query containing the same key twice round-trips intact.
    /// </summary>
    private static QueryString BuildQuery(
        IQueryCollection query, string sortKey, bool descending)
    {
        // Comparison ignores case, so "Page=3" or "SORT=x" are also dropped rather than repeated
        // next to the new values.
        var reserved = new HashSet<string>(
            ["sort", "sortDesc", "page"], StringComparer.OrdinalIgnoreCase);
        // Example: "?q=a&q=b&page=4&sort=name" with key "date" gives
        // "?q=a&q=b&sort=date&sortDesc=false&page=1".
        return QueryString.Create(
            [..query.Where(pair => !reserved.Contains(pair.Key))
                .SelectMany(pair => pair.Value.Select(value => new KeyValuePair<string, string>(pair.Key, value!))),
             new KeyValuePair<string, string>("sort", sortKey),
                new KeyValuePair<string, string>("sortDesc", descending ? "true" : "false"),
                new KeyValuePair<string, string>("page", "1")]);
    }
}
