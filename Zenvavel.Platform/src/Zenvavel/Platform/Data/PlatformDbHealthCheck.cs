/*
 * Reports database readiness by asking the platform context whether it can connect: true maps to
 * Healthy, and false or any thrown exception maps to Unhealthy.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Zenvavel.Platform.Data;

/// <summary>
/// Readiness check confirming the platform can reach its configured database.
/// </summary>
internal sealed class PlatformDbHealthCheck : IHealthCheck
{
    private readonly PlatformDbContext _dbContext;

    public PlatformDbHealthCheck(PlatformDbContext dbContext) => _dbContext = dbContext;

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            var reachable = await _dbContext.Database.CanConnectAsync(cancellationToken)
                .ConfigureAwait(false);

            return reachable
                ? HealthCheckResult.Healthy("Platform database reachable.")
                : HealthCheckResult.Unhealthy("Platform database is not reachable.");
        }
        catch (Exception exception)
        {
            // A cancelled check lands here too and reports Unhealthy; the exception is attached so
            // its cause stays visible in the result.
            return HealthCheckResult.Unhealthy("Platform database check failed.", exception);
        }
    }
}
