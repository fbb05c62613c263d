using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
/// Pipeline registration and operator-side passes for maintenance mode.
/// </summary>
/// <remarks>
/// See <see cref="MaintenanceModeMiddleware"/>.
/// </remarks>
public static class MaintenanceModeExtensions
{
    /// <summary>Adds the catch-all maintenance answer (503 + <c>Retry-After</c>) to the pipeline.</summary>
    public static IApplicationBuilder UseZenvavelMaintenanceMode(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Register it early so the 503 answer precedes routing and endpoints.
        return app.UseMiddleware<MaintenanceModeMiddleware>();
    }

    /// <summary>
    /// Issues the operator cookie that lets this browser through while maintenance is on.
    /// </summary>
    /// <param name="context">The operator's HTTP context.</param>
    /// <param name="pass">The operator pass to store in the cookie.</param>
    public static void IssueMaintenancePass(this HttpContext context, string pass)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Blank passes are rejected so an empty cookie can never be issued as an operator pass.
        ArgumentException.ThrowIfNullOrWhiteSpace(pass);

        // No Expires is set, so this is a session cookie that ends when the browser closes.
        context.Response.Cookies.Append(
            "__zenvavel_maintenance",
            pass,
            new CookieOptions
            {
                HttpOnly = true,
                IsEssential = true,
                SameSite = SameSiteMode.Lax,
                Secure = context.Request.IsHttps,
                Path = "/"
            });
    }

    /// <summary>Drops the operator cookie, e.g. on logout while maintenance stays on.</summary>
    public static void ClearMaintenancePass(this HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The options mirror those used on issue, since a delete only reaches the cookie when path
        // and flags match.
        context.Response.Cookies.Delete(
            "__zenvavel_maintenance",
            new CookieOptions
            {
                HttpOnly = true,
                IsEssential = true,
                SameSite = SameSiteMode.Lax,
                Secure = context.Request.IsHttps,
                Path = "/"
            });
    }
}
