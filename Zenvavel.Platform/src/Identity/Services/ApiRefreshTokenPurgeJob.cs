using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Deletes refresh-token rows that can no longer matter: every token of a family past its absolute
/// expiry, and revoked tokens past their own expiry. Consumed tokens of a live family stay, since
/// reuse detection needs them.
/// </summary>
[JobName("identity.api-refresh-tokens.purge")]
[JobDisplayName("پاک‌سازی توکن‌های تازه‌سازی API")]
[JobRetry(Attempts = 1)]
[JobQueue("low")]
[JobSingleton]
public sealed class ApiRefreshTokenPurgeJob : IJob
{
    private readonly PlatformDbContext _db;
    private readonly IClock _clock;

    public ApiRefreshTokenPurgeJob(PlatformDbContext dbContext, IClock clock)
    {
        _db = dbContext;
        _clock = clock;
    }

    public async Task ExecuteAsync(IJobContext context, CancellationToken cancellationToken)
    {
        var now = _clock.UtcNow.UtcDateTime;
        await _db.Set<ApiRefreshToken>()
            .Where(token => token.AbsoluteExpiresAtUtc <= now
                            || (token.RevokedAtUtc != null && token.ExpiresAtUtc <= now))
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
