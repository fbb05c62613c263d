using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Security.ContentSecurity;
using Zenvavel.Framework.Core.Security.ExternalAuth;
using Zenvavel.Framework.Web.Jobs;

namespace Zenvavel.Framework.Web.Security;

/// <summary>
///     Baseline security headers applied to every response. The content security policy is deliberately
///     dependency-free: no third-party domains and a per-response nonce instead of unsafe-inline scripts. UI
///     frameworks that insist on inline handlers (the jobs dashboard, the interactive API catalogue) receive their
///     own looser policy on their own path prefix rather than weakening the site-wide one. The form-action directive
///     is assembled once at construction from the externally registered login provider origins, so adding a provider
///     never weakens the baseline.
/// </summary>
internal sealed class SecurityHeadersMiddleware
{
    /// <summary>
    /// This looser policy permits inline scripts and is served only on the tool path prefixes
    /// below.
    /// </summary>
    private const string ToolPolicy =
        "default-src 'self'; base-uri 'self'; object-src 'none'; frame-ancestors 'self'; "
        + "img-src 'self' data:; font-src 'self'; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-inline'; "
        + "connect-src 'self'; media-src 'self' blob:; form-action 'self'";

    private readonly RequestDelegate _next;
    private readonly PathString _jobsDashboardPath;
    private readonly string _formAction;
    private readonly string _mediaSrc;
    private readonly string _frameSrc;
    private readonly string _connectSrc;

    public SecurityHeadersMiddleware(
        RequestDelegate next,
        IOptions<JobsOptions> jobsOptions,
        IExternalLoginProviderCatalog externalLoginProviders,
        IMediaSourceCatalog mediaSources,
        IFormActionOriginCatalog formActionOrigins)
    {
        _next = next;
        // The dashboard path is normalized once here, so a change to the options after startup is
        // not picked up.
        _jobsDashboardPath = new PathString(JobsDashboardExtensions.NormalizePath(jobsOptions.Value.DashboardPath));
        _formAction = BuildFormAction(externalLoginProviders, formActionOrigins);
        _mediaSrc = BuildDirective("media-src", "'self' blob:", mediaSources.MediaOrigins);
        _frameSrc = BuildDirective("frame-src", "'self'", mediaSources.FrameOrigins);
        _connectSrc = BuildDirective("connect-src", "'self'", mediaSources.ConnectOrigins);
    }

    public Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Must be the same nonce that views write into their script tags; it is resolved from the
        // request scope for that reason.
        var nonce = context.RequestServices.GetRequiredService<ICspNonceProvider>().Nonce;
        var headers = context.Response.Headers;
        headers.XContentTypeOptions = "nosniff";
        headers.XFrameOptions = "SAMEORIGIN";
        headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
        headers["Permissions-Policy"] = "camera=(), microphone=(), geolocation=()";

        // StartsWithSegments matches whole segments only, so "/api/docsx" gets the strict policy.
        if (context.Request.Path.StartsWithSegments("/api/docs")
            || context.Request.Path.StartsWithSegments(_jobsDashboardPath))
        {
            // Returning early keeps the strict policy from replacing the tool one.
            headers["Content-Security-Policy"] = ToolPolicy;
            return _next(context);
        }

        headers["Content-Security-Policy"] =
            "default-src 'self'; base-uri 'self'; object-src 'none'; frame-ancestors 'self'; "
            + "img-src 'self' data: blob:; font-src 'self'; style-src 'self' 'unsafe-inline'; "
            + $"script-src 'self' 'nonce-{nonce}'; worker-src 'self' blob:; "
            + $"{_connectSrc}; {_mediaSrc}; {_frameSrc}; {_formAction}";
        return _next(context);
    }

    /// <summary>
    /// With no extras only the baseline stays, e.g. "frame-src 'self'".
    /// </summary>
    private static string BuildDirective(string name, string baseline, IReadOnlyList<string> extras) =>
        extras.Count == 0 ? $"{name} {baseline}" : $"{name} {baseline} {string.Join(' ', extras)}";

    private static string BuildFormAction(
        IExternalLoginProviderCatalog catalog,
        IFormActionOriginCatalog formActionOrigins)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(formActionOrigins);

        // Deterministically ordered and de-duplicated: the same plugin/provider set always produces the same policy,
        // regardless of filesystem or registration order (a provider origin may legitimately overlap the registry).
        var origins = catalog.FormActionOrigins.Concat(formActionOrigins.Origins)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        return origins.Length == 0 ? "form-action 'self'" : "form-action 'self' " + string.Join(' ', origins);
    }
}
