using Microsoft.AspNetCore.Builder;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>Places <see cref="ContentCultureMiddleware"/> in the request pipeline.</summary>
public static class ContentCultureMiddlewareExtensions
{
    /// <summary>
    /// Adds the content-culture middleware, which records the request's culture from its URL prefix.
    /// </summary>
    public static IApplicationBuilder UseZenvavelContentCulture(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Must run before anything that reads the request culture or the recorded culture item.
        return app.UseMiddleware<ContentCultureMiddleware>();
    }
}
