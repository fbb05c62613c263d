using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Web.Localization;

namespace Zenvavel.Platform.Features.Identity.Security;

/// <summary>
/// Recognizes the account area (<c>/my</c>, optionally under a language prefix)
/// and resolves its entry URL. Lives in the platform application, next to
/// <c>AdminPaths</c>, so the gates that use it — the two-factor filter, the
/// one-time password handoff, the local-bootstrap sign-out and sign-in
/// protection — see one definition instead of a private copy each.
/// </summary>
internal static class MyPanelPaths
{
    /// <summary><c>true</c> for <c>/my</c> itself or anything below it.</summary>
    public static bool IsMyPanel(string? applicationPath, HttpContext httpContext)
    {
        if (string.IsNullOrEmpty(applicationPath))
        {
            return false;
        }

        // The language prefix is removed first, so a path like "/de/my" is matched the same way as
        // "/my".
        var path = ContentCulturePaths.StripCulturePrefix(applicationPath, Cultures(httpContext));

        // The three forms accept "/my", "/my/..." and "/my?...", but reject "/myself" or
        // "/mystery", which merely share the prefix.
        return string.Equals(path, "/my", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/my/", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/my?", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The account area's entry URL for the request's language segment — the
    /// page the handoff and both sign-in gates send an authenticated user to.
    /// </summary>
    public static string HomeFor(string? applicationPath, HttpContext httpContext)
    {
        var cultures = Cultures(httpContext);

        // When no culture context is registered, or the path is not rooted, the result falls back
        // to the unprefixed entry page.
        if (cultures is null || string.IsNullOrEmpty(applicationPath) || applicationPath[0] != '/')
        {
            return "/my";
        }

        var separator = applicationPath.IndexOf('/', 1);
        // This takes the first path segment: "/fr/shop" gives "fr", and "/fr" with no further
        // slash also gives "fr".
        var segment = separator < 0 ? applicationPath[1..] : applicationPath[1..separator];

        foreach (var language in cultures.Languages)
        {
            // The default language is skipped because its content lives without a prefix, so its
            // users land on plain "/my".
            if (!language.IsDefault &&
                string.Equals(language.Code, segment, StringComparison.OrdinalIgnoreCase))
            {
                return cultures.BuildContentPath(language.Code, "my");
            }
        }

        return "/my";
    }

    private static ICultureContext? Cultures(HttpContext httpContext) =>
        httpContext.RequestServices.GetService<ICultureContext>();
}
