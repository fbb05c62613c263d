using Microsoft.AspNetCore.Builder;

namespace Zenvavel.Framework.Web.Security;

/// <summary>Wires the baseline security-header middleware into the pipeline.</summary>
public static class SecurityHeadersApplicationBuilderExtensions
{
    /// <summary>Adds the baseline security-header middleware.</summary>
    public static IApplicationBuilder UseZenvavelSecurityHeaders(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);
        return app.UseMiddleware<SecurityHeadersMiddleware>();
    }
}
