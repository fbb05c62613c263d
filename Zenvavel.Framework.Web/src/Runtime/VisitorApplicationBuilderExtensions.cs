using Microsoft.AspNetCore.Builder;

namespace Zenvavel.Framework.Web.Runtime;

public static class VisitorApplicationBuilderExtensions
{
    /// <summary>Enables the anonymous visitor cookie. Call it early in the pipeline, before <c>UseOutputCache</c>, especially on HTML cache profiles that vary by cookie. API-only hosts may omit it.</summary>
    public static IApplicationBuilder UseZenvavelVisitor(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);
        // Constructed once for the app, so its protector is shared across requests.
        return app.UseMiddleware<VisitorCookieMiddleware>();
    }
}
