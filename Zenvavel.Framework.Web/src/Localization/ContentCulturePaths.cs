using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// Maps a public content location between its clean form ("/page") and the one form a concrete request is served
/// at, which is prefixed under any culture but the default ("/en/page" for <see cref="ICultureContext.CurrentCulture"/>
/// = "en"). The inverse is <see cref="StripCulturePrefix"/>.
/// </summary>
/// <remarks>
/// The culture-to-URL rule itself lives in <see cref="ICultureContext.BuildContentPath"/>; this class composes over
/// it rather than restating it.
/// </remarks>
public static class ContentCulturePaths
{
    /// <summary>
    /// Strips a leading culture prefix ("/en/page" becomes "/page") when that culture is one this site serves;
    /// returns the path unchanged when it carries none (a single-language site, "/", or a segment that is not a
    /// culture this site knows) or <paramref name="cultures"/> is <see langword="null"/>. Never strips the default
    /// culture, whose URLs carry no prefix.
    /// </summary>
    public static string StripCulturePrefix(string path, ICultureContext? cultures)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Null culture context, paths shorter than two characters, and non-rooted paths are
        // returned as given.
        if (cultures == null || path.Length < 2 || path[0] != '/')
        {
            return path;
        }

        var slash = path.IndexOf('/', 1);
        var segment = slash < 0 ? path.AsSpan(1) : path.AsSpan(1, slash - 1);

        if (segment.IsEmpty)
        {
            return path;
        }

        foreach (var language in cultures.Languages)
        {
            // Default never prefixes (BuildContentPath), so its code as a first segment is part of the slug
            // and must survive untouched.
            if (language.IsDefault == false && segment.Equals(language.Code.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                // "/en" alone becomes "/", "/en/page?x" becomes "/page?x"; the matched segment is
                // compared case-insensitively.
                return slash < 0 ? "/" : path[slash..];
            }
        }

        return path;
    }

    /// <summary>
    /// Re-roots a server-relative, home-relative path ("/blog/page-1") at the current culture, using the
    /// <see cref="ICultureContext"/> registered for the request.
    /// </summary>
    public static string ToCurrentCulture(string url, HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        return ToCurrentCulture(url, httpContext.RequestServices.GetService<ICultureContext>());
    }

    /// <summary>
    /// Culture-join overload for callers holding an <see cref="ICultureContext"/> without an HttpContext.
    /// </summary>
    /// <remarks>
    /// Under the default culture the path is returned unchanged. Protocol-relative inputs ("//cdn/x") and
    /// non-rooted inputs pass through untouched, as does everything when no culture context is given.
    /// </remarks>
    public static string ToCurrentCulture(string url, ICultureContext? cultures)
    {
        ArgumentNullException.ThrowIfNull(url);

        // "//host/x" is rejected because it would resolve to another host, and an empty or
        // relative URL cannot be prefixed.
        if (cultures == null || url.Length == 0 || url[0] != '/' || (url.Length > 1 && url[1] == '/'))
        {
            return url;
        }

        var current = cultures.CurrentCulture;

        if (string.Equals(current, cultures.DefaultLanguage.Code, StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }

        // Strip any prefix that is already present first, so a second one is never stacked on top ("/en/en/page").
        // Only the path is joined, so a fragment or query on the URL survives.
        var unprefixed = StripCulturePrefix(url, cultures);
        // Splits at the first '?' or '#', so "/en/page?q=1" under "de" gives
        // BuildContentPath("de", "/page") followed by "?q=1".
        var cut = unprefixed.IndexOfAny(['?', '#']);
        var pathOnly = cut < 0 ? unprefixed : unprefixed[..cut];
        var suffix = cut < 0 ? string.Empty : unprefixed[cut..];

        return cultures.BuildContentPath(current, pathOnly) + suffix;
    }
}
