using Microsoft.AspNetCore.Cors.Infrastructure;
using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Framework.Web.Api;

/// <summary>
/// Builds the <c>zenvavel-api-cors</c> policy from the live API security policy on every request, so a
/// saved change applies at once. Any other policy name is left to the configured CORS options.
/// </summary>
internal sealed class ApiCorsPolicyProvider(
    IApiSecurityPolicyAccessor security,
    Microsoft.Extensions.Options.IOptions<CorsOptions> options) : ICorsPolicyProvider
{
    public const string PolicyName = "zenvavel-api-cors";

    public Task<CorsPolicy?> GetPolicyAsync(HttpContext context, string? policyName)
    {
        if (!string.Equals(policyName, PolicyName, StringComparison.Ordinal))
        {
            return Task.FromResult(options.Value.GetPolicy(policyName ?? options.Value.DefaultPolicyName));
        }

        var current = security.Current;
        // CORS off or no origin named: a policy with no origins answers no cross-origin caller.
        var builder = new CorsPolicyBuilder().AllowAnyHeader().AllowAnyMethod();
        if (current.CorsEnabled && current.AllowedOrigins.Count > 0)
        {
            builder.WithOrigins([.. current.AllowedOrigins]);
            if (current.AllowCredentials)
            {
                builder.AllowCredentials();
            }

            if (current.PreflightMaxAgeSeconds > 0)
            {
                builder.SetPreflightMaxAge(TimeSpan.FromSeconds(current.PreflightMaxAgeSeconds));
            }
        }

        return Task.FromResult<CorsPolicy?>(builder.Build());
    }
}
