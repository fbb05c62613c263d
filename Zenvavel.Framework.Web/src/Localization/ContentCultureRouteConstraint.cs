using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// Matches a URL segment that names one of this site's non-default content cultures ("en" on a Farsi-fallback site).
/// </summary>
/// <remarks>
/// Never matches the default culture, whose URLs carry no prefix — the same rule ContentCultureMiddleware applies
/// to inbound paths. Without a registered <see cref="ICultureContext"/> nothing matches.
/// </remarks>
public sealed class ContentCultureRouteConstraint : IRouteConstraint
{
    /// <summary>The route-constraint name a host registers in <c>RouteOptions.ConstraintMap</c>.</summary>
    public const string Name = "contentCulture";

    public bool Match(
        HttpContext? httpContext,
        IRouter? route,
        string routeKey,
        RouteValueDictionary? values,
        RouteDirection routeDirection)
    {
        ArgumentNullException.ThrowIfNull(values);

        // Without a request there are no request services to read cultures from, so nothing
        // matches.
        if (httpContext == null || values.TryGetValue(routeKey, out var value) == false)
        {
            return false;
        }

        // Route values may be non-string; ToString gives the text compared against codes.
        var segment = value?.ToString();

        if (string.IsNullOrEmpty(segment))
        {
            return false;
        }

        var cultures = httpContext.RequestServices.GetService<ICultureContext>();

        if (cultures == null)
        {
            return false;
        }

        foreach (var language in cultures.Languages)
        {
            // Case-insensitive, so "EN" matches a language coded "en".
            if (language.IsDefault == false && string.Equals(language.Code, segment, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
