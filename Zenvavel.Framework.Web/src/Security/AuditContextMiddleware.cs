using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Zenvavel.Framework.Infrastructure.Auditing;

namespace Zenvavel.Framework.Web.Security;

/// <summary>
///     Copies the request origin into the scoped <see cref="AuditContext"/> early in the pipeline, so every audited
///     write in the rest of the request carries the client's IP address and user agent. The correlation id is the
///     request's <see cref="HttpContext.TraceIdentifier"/>, which ties one request's audit rows together with its
///     log lines. The user agent is truncated to 512 characters.
/// </summary>
internal sealed class AuditContextMiddleware
{
    private readonly RequestDelegate _next;

    public AuditContextMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // GetService rather than GetRequiredService: without a registered AuditContext the request
        // passes through unchanged.
        var auditContext = context.RequestServices.GetService<AuditContext>();
        if (auditContext is not null)
        {
            // This is the address of the direct peer; behind a proxy it is the proxy's unless
            // forwarded headers were applied earlier in the pipeline.
            auditContext.IpAddress = context.Connection.RemoteIpAddress?.ToString();
            auditContext.UserAgent = Truncate(context.Request.Headers.UserAgent.ToString(), 512);
            // TraceIdentifier ties this request's audit rows to its log lines.
            auditContext.CorrelationId = context.TraceIdentifier;
        }

        return _next(context);
    }

    /// <summary>
    /// An absent or empty header is stored as null, not as an empty string.
    /// </summary>
    private static string? Truncate(string value, int max) =>
        string.IsNullOrEmpty(value) ? null : value.Length <= max ? value : value[..max];
}
