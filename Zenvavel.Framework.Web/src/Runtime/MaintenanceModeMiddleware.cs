using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
/// The outermost middleware: while the maintenance switch is on, any request that is not for
/// infrastructure, an operator, or a path explicitly allowed is answered with 503, a Retry-After
/// hint and a holding page (or JSON for API and script callers).
/// </summary>
/// <remarks>
/// Search engines see an honest "temporarily unavailable" rather than whatever partial content
/// happened to render.
/// </remarks>
public sealed class MaintenanceModeMiddleware(
    RequestDelegate next,
    MaintenanceModeState state,
    ILogger<MaintenanceModeMiddleware> logger)
{
    private static readonly string[] AlwaysAllowed =
    [
        "/admin/backups",
        "/admin/account/login",
        "/admin/account/logout",
        "/_content",
        "/health",
        "/alive",
        "/favicon.ico"
    ];

    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        MaintenanceSnapshot snapshot = state.Current;
        if (!snapshot.IsActive)
        {
            await next(context).ConfigureAwait(false);
            return;
        }

        // Operator pass checks happen only while active; the pass value is whatever the cookie
        // holds, or null when absent.
        if (IsAllowedPath(context.Request.Path) || state.IsOperatorPass(Pass(context)))
        {
            await next(context).ConfigureAwait(false);
            return;
        }

        LogThrottled(snapshot, context);
        await WriteHoldingResponseAsync(context, snapshot).ConfigureAwait(false);
    }

    private static string? Pass(HttpContext context) =>
        context.Request.Cookies.TryGetValue("__zenvavel_maintenance", out var value) ? value : null;

    private static bool IsAllowedPath(PathString path)
    {
        if (!path.HasValue)
            return false;

        // Matching is by whole segment, so "/health" admits "/health/ready" but not "/healthz";
        // "/_content" admits everything beneath the content folder.
        return AlwaysAllowed.Any(prefix => path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase));
    }

    private static async Task WriteHoldingResponseAsync(HttpContext context, MaintenanceSnapshot snapshot)
    {
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        // Retry-After is written as whole seconds in invariant culture, e.g. 300 becomes "300".
        context.Response.Headers.RetryAfter = snapshot.RetryAfterSeconds.ToString(CultureInfo.InvariantCulture);
        // no-store keeps proxies and browsers from caching the 503 page after maintenance ends.
        context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";

        if (WantsJson(context.Request))
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsJsonAsync(new
            {
                success = false,
                maintenance = true,
                reason = snapshot.Reason,
                retryAfterSeconds = snapshot.RetryAfterSeconds
            }).ConfigureAwait(false);

            return;
        }

        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync(MaintenanceModeState.RenderPage(snapshot)).ConfigureAwait(false);
    }

    private static bool WantsJson(HttpRequest request)
    {
        if (request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(request.Headers.XRequestedWith, "XMLHttpRequest", StringComparison.OrdinalIgnoreCase))
            return true;

        // Any Accept header containing application/json gets JSON, even when it also lists
        // text/html.
        return request.Headers.Accept.Count > 0
            && request.Headers.Accept.ToString().Contains("application/json", StringComparison.OrdinalIgnoreCase);
    }

    private void LogThrottled(MaintenanceSnapshot snapshot, HttpContext context)
    {
        // A crawler hammering a maintained site would otherwise flood the log with one line per
        // request; state the fact at most once a minute instead.
        DateTime now = DateTime.UtcNow;
        // The timestamp is unsynchronised; concurrent requests may each log at Information around
        // the boundary, costing only duplicate lines.
        if (now - _lastLogUtc < TimeSpan.FromMinutes(1))
        {
            logger.LogDebug(
                "Maintenance ({Owner}) refused {Path}.", snapshot.Owner, context.Request.Path.Value);
            return;
        }

        _lastLogUtc = now;
        logger.LogInformation(
            "The site is in maintenance ({Owner}) since {StartedAtUtc:o}; visitor requests are answered with 503.",
            snapshot.Owner, snapshot.StartedAtUtc);
    }

    /// <summary>
    /// MinValue makes the first refused request always log at Information.
    /// </summary>
    private DateTime _lastLogUtc = DateTime.MinValue;
}
