/*
 * Registers three conventional controller routes in order: area routes, the empty root path, and a
 * single segment that must pass the contentCulture constraint. The last two both map to
 * Home/Index.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Zenvavel.Framework.Web.Composition;

namespace Zenvavel.Platform.Composition;

/// <summary>Maps the area route and the home page, with and without a content culture segment.</summary>
internal sealed class PlatformEndpointConfigurator : IEndpointConfigurator
{
    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        endpoints.MapControllerRoute(
            name: "zenvavel-areas",
            pattern: "{area:exists}/{controller=Home}/{action=Index}/{id?}");

        endpoints.MapControllerRoute(
            name: "zenvavel-home",
            pattern: string.Empty,
            defaults: new { controller = "Home", action = "Index" });

        // Only a segment accepted by the contentCulture constraint matches here; other
        // single-segment paths can fall through to ContentController's catch-all route.
        endpoints.MapControllerRoute(
            name: "zenvavel-home-culture",
            pattern: "{culture:contentCulture}",
            defaults: new { controller = "Home", action = "Index" });
    }
}
