using Microsoft.AspNetCore.Builder;

namespace Zenvavel.Framework.Web.Security;

/// <summary>Wires the audit-context middleware into the pipeline, before anything that performs data writes.</summary>
public static class AuditContextApplicationBuilderExtensions
{
    /// <summary>Adds the audit-origin middleware that feeds the scoped audit context.</summary>
    public static IApplicationBuilder UseZenvavelAuditContext(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);
        // Registration order sets its place; call this before any middleware or endpoint that
        // performs audited writes.
        return app.UseMiddleware<AuditContextMiddleware>();
    }
}
