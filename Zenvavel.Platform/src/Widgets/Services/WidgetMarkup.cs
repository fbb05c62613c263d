/*
 * Builds heading open and close tags whose name is limited to h1 through h6, so an invalid level
 * falls back the same way on both tags.
 */
using System.Net;
using Microsoft.AspNetCore.Html;

namespace Zenvavel.Platform.Features.Widgets.Services;

/// <summary>Safe markup helpers shared by Core widgets.</summary>
public static class WidgetMarkup
{
    private static readonly string[] Headings = ["h1", "h2", "h3", "h4", "h5", "h6"];

    /// <summary>
    /// Matching is exact and case-sensitive: "h2" passes, but "H2" or "2" yields the fallback, and
    /// the fallback itself is not checked.
    /// </summary>
    public static string HeadingTag(string? level, string fallback = "h3") =>
        level is not null && Array.IndexOf(Headings, level) >= 0 ? level : fallback;

    public static IHtmlContent OpenHeading(
        string? level,
        string? cssClass = null,
        string fallback = "h3")
    {
        var tag = HeadingTag(level, fallback);
        var classAttribute = cssClass is null ? "" : $" class=\"{WebUtility.HtmlEncode(cssClass)}\"";
        return new HtmlString($"<{tag}{classAttribute}>");
    }

    public static IHtmlContent CloseHeading(string? level, string fallback = "h3") =>
        new HtmlString($"</{HeadingTag(level, fallback)}>");
}
