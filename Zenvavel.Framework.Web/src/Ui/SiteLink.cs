using Microsoft.AspNetCore.Http;

namespace Zenvavel.Framework.Web.Ui;

/// <summary>
/// Builds links under the resolved site path base.
/// </summary>
public static class SiteLink
{
    /// <summary>
    /// Prefixes an absolute root-relative path with <see cref="HttpRequest.PathBase"/>.
    /// External URLs and protocol-relative URLs are returned unchanged.
    /// </summary>
    /// <param name="request">The current HTTP request.</param>
    /// <param name="url">URL that may start with <c>/</c>.</param>
    /// <returns>A URL safe to use at any deployment path.</returns>
    public static string UnderSite(this HttpRequest request, string url)
    {
        // Empty, null and relative URLs such as "page" or "?q=1" come back unchanged; only a
        // leading slash marks a root-relative path.
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrEmpty(url) || url[0] != '/')
        {
            return url;
        }

        // Protocol-relative URLs (e.g. //cdn.example/app.js) are external, not same-origin.
        if (url.StartsWith("//", StringComparison.Ordinal))
        {
            return url;
        }

        // PathBase is empty when the site runs at the root, so the URL is returned as given; with
        // "/app", "/css/site.css" becomes "/app/css/site.css".
        var pathBase = request.PathBase.Value;
        if (!string.IsNullOrEmpty(pathBase))
        {
            // This always prefixes and never checks whether the URL already starts with the path
            // base, so calling it twice yields "/app/app/...". EnsureUnderSite is the form to call
            // when that can happen.
            return pathBase + url;
        }

        return url;
    }

    /// <summary>
    /// Ensures a root-relative URL starts with the current path base. URLs outside the
    /// path base are extended; external URLs and already-prefixed URLs are unchanged.
    /// </summary>
    /// <param name="request">The current HTTP request.</param>
    /// <param name="url">Root-relative URL.</param>
    /// <returns>A URL safe for saved browser navigation under the current path base.</returns>
    public static string EnsureUnderSite(this HttpRequest request, string url)
    {
        ArgumentNullException.ThrowIfNull(request);

        var pathBase = request.PathBase.Value;
        // A leading "//" or "/\" is treated as protocol-relative, since browsers resolve both to
        // another host; these stay untouched.
        if (string.IsNullOrEmpty(pathBase) || string.IsNullOrEmpty(url) || url[0] != '/' ||
            (url.Length > 1 && url[1] is '/' or '\\'))
        {
            return url;
        }

        // The match must end on a segment boundary. With base "/app", "/app/x", "/app?x" and
        // "/app" itself match, but "/apple" does not and becomes "/app/apple".
        if (url.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase) &&
            (url.Length == pathBase.Length || url[pathBase.Length] is '/' or '?' or '#'))
        {
            return url;
        }

        return pathBase + url;
    }
}
