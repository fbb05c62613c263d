using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Deletes OTP challenges past the retention window. They already stop verifying the
/// moment they expire; the rows are kept for a while only for troubleshooting support.
/// </summary>
[JobName("identity.otp.purge")]
[JobDisplayName("پاک‌سازی کدهای یک‌بارمصرف")]
[JobRetry(Attempts = 1)]
[JobQueue("low")]
[JobSingleton]
public sealed class OtpChallengePurgeJob : IJob
{
    private readonly PlatformDbContext _db;
    private readonly ISettingsService _settings;
    private readonly IClock _clock;

    public OtpChallengePurgeJob(PlatformDbContext dbContext, ISettingsService settings, IClock clock)
    {
        _db = dbContext;
        _settings = settings;
        _clock = clock;
    }

    public async Task ExecuteAsync(IJobContext context, CancellationToken cancellationToken)
    {
        var options = await _settings.GetAsync<OtpSettings>(cancellationToken).ConfigureAwait(false);
        // Retention is clamped to at least one day, so a zero or negative setting never deletes
        // challenges created today. With 7 days, a run at noon removes rows created before noon a
        // week earlier.
        var threshold = _clock.UtcNow.AddDays(-Math.Max(options.RetentionDays, 1));

        // A set-based delete runs as one statement without loading rows; it bypasses the change
        // tracker and any SaveChanges interception.
        await _db.Set<Domain.OtpChallenge>()
            .Where(challenge => challenge.CreatedOnUtc < threshold)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
