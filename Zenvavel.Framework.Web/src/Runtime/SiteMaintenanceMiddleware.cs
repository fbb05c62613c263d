using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Maintenance;
using Microsoft.Extensions.DependencyInjection;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
/// Offline mode. Runs after site resolution (so the page is branded per site) and
/// before the application's own middleware.
/// </summary>
public sealed class SiteMaintenanceMiddleware
{
    /// <summary>HttpContext.Items key other middlewares can read to know a gate stood aside.</summary>
    public const string BypassedItemKey = "Zenvavel.Maintenance.Bypassed";

    private readonly RequestDelegate next;
    private readonly IOptions<MaintenanceOptions> options;
    private readonly ILogger<SiteMaintenanceMiddleware> logger;
    /// <summary>
    /// Shared by every request because the middleware is a singleton; concurrent writes can at
    /// worst let an extra info line through.
    /// </summary>
    private DateTime _lastLogUtc;

    public SiteMaintenanceMiddleware(
        RequestDelegate next,
        IOptions<MaintenanceOptions> options,
        ILogger<SiteMaintenanceMiddleware> logger)
    {
        this.next = next;
        this.options = options;
        this.logger = logger;
        _lastLogUtc = DateTime.MinValue;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var policy = await ReadPolicyAsync(context).ConfigureAwait(false);
        // No provider, an unreadable policy, or an unconfigured one all let the request through
        // unchanged.
        if (policy is null || policy.IsConfigured == false)
        {
            await next(context).ConfigureAwait(false);
            return;
        }

        // The mode is worked out from the current time, so a schedule can start and end
        // maintenance without a restart.
        var mode = policy.EffectiveModeAt(DateTime.UtcNow);
        if (mode == MaintenanceMode.Off)
        {
            // No mode is in effect right now: this request is served normally.
            await next(context).ConfigureAwait(false);
            return;
        }

        var access = await context.RequestServices.GetRequiredService<MaintenanceGate>()
            .EvaluateAsync(context, policy, mode, context.RequestAborted)
            .ConfigureAwait(false);
        if (access.IsAllowed)
        {
            // Visible to every later middleware.
            context.Items[BypassedItemKey] = access.Reason;
            await next(context).ConfigureAwait(false);
            return;
        }

        LogThrottled(context, mode);
        await context.RequestServices.GetRequiredService<MaintenancePageWriter>()
            .WriteAsync(context, policy, mode, isPreview: false)
            .ConfigureAwait(false);
    }

    private async ValueTask<MaintenancePolicy?> ReadPolicyAsync(HttpContext context)
    {
        var provider = context.RequestServices.GetService<IMaintenancePolicyProvider>();
        if (provider is null)
        {
            return null;
        }

        try
        {
            return await provider.GetPolicyAsync(context.RequestAborted).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A table that cannot be read does not lock the site out; serving is the safer failure.
            logger.LogDebug(exception, "Maintenance settings could not be read; the site is serving normally.");
            return null;
        }
    }

    private void LogThrottled(HttpContext context, MaintenanceMode mode)
    {
        // The interval is clamped to between 1 second and 1 hour; refusals inside it go only to
        // debug, so a busy outage logs one info line per interval.
        var interval = TimeSpan.FromSeconds(Math.Clamp(options.Value.LogThrottleSeconds, 1, 3_600));
        var now = DateTime.UtcNow;
        if (now - _lastLogUtc < interval)
        {
            logger.LogDebug("Maintenance ({Mode}) refused {Path}.", mode, context.Request.Path.Value);
            return;
        }

        _lastLogUtc = now;
        logger.LogInformation(
            "The site is in {Mode}; visitors without an exemption are being answered with the maintenance page.",
            mode);
    }
}

/// <summary>Registration extensions for the maintenance middleware.</summary>
public static class SiteMaintenanceExtensions
{
    /// <summary>Adds the maintenance gate.</summary>
    public static IApplicationBuilder UseZenvavelSiteMaintenance(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);
        return app.UseMiddleware<SiteMaintenanceMiddleware>();
    }
}
