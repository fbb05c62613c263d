using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Web.Runtime;

using Microsoft.AspNetCore.Http;

/// <summary>
/// Resolves the tenant once per request and exposes it through the ambient contexts.
/// </summary>
internal sealed class SiteResolutionMiddleware
{
    private readonly RequestDelegate next;
    private readonly ISiteResolver resolver;

    public SiteResolutionMiddleware(RequestDelegate next, ISiteResolver resolver)
    {
        this.next = next;
        this.resolver = resolver;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var request = context.Request;
        var resolution = resolver.Resolve(new SiteRequest(
            Host: request.Host.Host,
            Port: request.Host.Port,
            Path: request.Path.Value ?? "/"));

        // Only the default implementation can be pointed at a site; any other ISiteContext
        // registration is left alone.
        if (context.RequestServices.GetService(typeof(ISiteContext)) is DefaultSiteContext scope)
        {
            // The scoped site context and the ambient accessor share the same object for this request.
            scope.Use(resolution.Site);
            SiteContextAccessor.Enter(scope);
        }

        // Only path-matched sites carry a prefix; host-matched sites keep their path unchanged.
        if (resolution.Match == SiteMatch.PathPrefix)
        {
            // Strip the short tenant segment so routing and static files see a clean path.
            if (request.Path.StartsWithSegments(
                    resolution.PathPrefix, StringComparison.OrdinalIgnoreCase, out var matched, out var remaining))
            {
                // Moving the segment into PathBase keeps generated links under the tenant prefix,
                // e.g. /shop/cart becomes PathBase /shop and Path /cart.
                request.PathBase = request.PathBase.Add(matched);
                // A request for just the prefix, such as /shop, becomes the root path /.
                request.Path = remaining.HasValue ? remaining : new PathString("/");
            }
        }
        // The feature is set whatever the match kind, so later middleware can always read the
        // resolution.
        context.Features.Set<ISiteResolutionFeature>(new SiteResolutionFeature(resolution));

        await next(context).ConfigureAwait(false);
    }

    private sealed class SiteResolutionFeature : ISiteResolutionFeature
    {
        public SiteResolutionFeature(SiteResolution resolution) => Resolution = resolution;
        public SiteResolution Resolution { get; }
    }
}
