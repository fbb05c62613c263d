using Microsoft.EntityFrameworkCore;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Developer.Domain;

namespace Zenvavel.Platform.Features.Developer.Services;

/// <summary>
/// Reads and writes the persisted developer deployment history.
/// </summary>
public sealed class DeveloperDeploymentLog(PlatformDbContext db, ILogger<DeveloperDeploymentLog> logger)
{
    /// <summary>The most recent deployments, newest first, capped for a bounded admin page.</summary>
    public async Task<IReadOnlyList<DeveloperDeployment>> RecentAsync(int take, CancellationToken cancellationToken) =>
        await db.Set<DeveloperDeployment>()
            .AsNoTracking()
            .OrderByDescending(entry => entry.OccurredOnUtc)
            .Take(Math.Clamp(take, 1, 200))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>Persists one deployment. A deployment must never fail because the log could not be written.</summary>
    public async Task RecordAsync(DeveloperDeployment entry, CancellationToken cancellationToken)
    {
        // A null entry is a caller error and throws; only storage failures below are swallowed.
        ArgumentNullException.ThrowIfNull(entry);
        try
        {
            // If saving fails the entry stays tracked on this context, so a later save on the same
            // context may retry it.
            db.Add(entry);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is DbUpdateException or OperationCanceledException)
        {
            // Cancellation is swallowed too, so a cancelled request still lets the deployment
            // outcome stand.
            logger.LogWarning("A developer deployment record for {PackageId} could not be written: {Error}", entry.PackageId ?? "(unknown)", ex.Message);
        }
    }
}
