using Microsoft.EntityFrameworkCore;

namespace Zenvavel.Platform.Data;

/// <summary>Reads whether the database enforces row-level site isolation.</summary>
public static class SiteRowSecurity
{
    /// <summary>
    /// True when the database holds an enabled security policy. Only SQL Server has them; any other
    /// provider answers false.
    /// </summary>
    public static async Task<bool> IsEnabledAsync(PlatformDbContext dbContext, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dbContext);
        if (!dbContext.Database.IsSqlServer())
        {
            return false;
        }

        var enabled = await dbContext.Database
            .SqlQueryRaw<int>("SELECT COUNT(*) AS [Value] FROM sys.security_policies WHERE is_enabled = 1")
            .SingleAsync(cancellationToken)
            .ConfigureAwait(false);
        return enabled > 0;
    }
}
