using Microsoft.AspNetCore.Mvc;

using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>Rooted, culture-aware paths for Razor views.</summary>
public static class ContentCultureUrlHelperExtensions
{
    /// <summary>
    /// Rooted, culture-aware path for an <see cref="IUrlHelper"/>: the path stays bare under the default culture and
    /// is culture-joined for every other culture this site serves (<see cref="ContentCulturePaths.ToCurrentCulture(string, Microsoft.AspNetCore.Http.HttpContext)"/>).
    /// </summary>
    /// <param name="url">This <see cref="IUrlHelper"/>.</param>
    /// <param name="path">A home-relative path, optionally tilde-prefixed (<c>~/about</c>).</param>
    /// <returns>The culture-joined path, resolved against the application's path base.</returns>
    public static string CulturePath(this IUrlHelper url, string path)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(path);

        // Only one leading '~' is removed; the path is then rebuilt with '~' so Content applies
        // the path base.
        var relative = path.StartsWith('~') ? path[1..] : path;
        var httpContext = url.ActionContext.HttpContext;

        return url.Content("~" + ContentCulturePaths.ToCurrentCulture(relative, httpContext));
    }
}
