using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Removes confirmation tokens past their retention window, and accounts that were
/// registered but never confirmed.
///
/// The second is the housekeeping half that the whole feature depends on. Sign-in
/// blocking keys off a missing confirmation timestamp, so an abandoned signup is
/// invisible to users but permanently occupies the username and phone number a real
/// person may later try to register. Without this job that state never clears.
///
/// Accounts are only removed while unconfirmed accounts are actually blocked from
/// signing in, and members of the super administrator role are never removed.
/// </summary>
[JobName("identity.registration.purge")]
[JobDisplayName("پاک‌سازی تأییدهای ثبت‌نام")]
[JobRetry(Attempts = 1)]
[JobQueue("low")]
[JobSingleton]
public sealed class RegistrationConfirmationPurgeJob : IJob
{
    private readonly PlatformDbContext _db;
    private readonly ISettingsService _settings;
    private readonly IActivityLogger _activityLogger;
    private readonly IClock _clock;
    private readonly ILogger<RegistrationConfirmationPurgeJob> _logger;

    public RegistrationConfirmationPurgeJob(
        PlatformDbContext dbContext,
        ISettingsService settings,
        IActivityLogger activityLogger,
        IClock clock,
        ILogger<RegistrationConfirmationPurgeJob> logger)
    {
        _db = dbContext;
        _settings = settings;
        _activityLogger = activityLogger;
        _clock = clock;
        _logger = logger;
    }

    public async Task ExecuteAsync(IJobContext context, CancellationToken cancellationToken)
    {
        var options = await _settings.GetAsync<RegistrationConfirmationSettings>(cancellationToken).ConfigureAwait(false);
        var now = _clock.UtcNow;

        // Token retention is clamped to at least one day, as in the OTP purge.
        var tokensThreshold = now.AddDays(-Math.Max(options.RetentionDays, 1));
        await _db.Set<Domain.RegistrationConfirmation>()
            .Where(row => row.CreatedOnUtc < tokensThreshold)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        // Tokens are purged on every run, but account deletion also requires sign-in blocking, so
        // accounts that could still sign in are never removed as abandoned.
        if (!options.DeleteUnconfirmedAccounts || !options.BlocksSignIn)
        {
            return;
        }

        // With DeleteUnconfirmedAfterDays of 30, an unconfirmed account created 31 days ago is
        // removed; values below one are treated as one.
        var abandoned = now.AddDays(-Math.Max(options.DeleteUnconfirmedAfterDays, 1));

        // When no role named SuperAdmin exists this yields the default Guid, which matches no
        // membership, so the exclusion removes nobody from the candidates.
        var superAdminRoleId = await _db.Set<Domain.AppRole>().AsNoTracking()
            .Where(role => role.Name == "SuperAdmin")
            .Select(role => role.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // The role membership is materialised as a subquery so the delete stays a single
        // statement instead of reading the ids back into memory first.
        var protectedUsers = _db.Set<Microsoft.AspNetCore.Identity.IdentityUserRole<Guid>>()
            .Where(membership => membership.RoleId == superAdminRoleId)
            .Select(membership => membership.UserId);

        var removed = await _db.Set<Domain.AppUser>()
            .Where(user => user.RegistrationConfirmedOnUtc == null
                && user.CreatedOnUtc < abandoned
                && !protectedUsers.Contains(user.Id))
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        // Nothing is written to the activity log when no account was removed, so quiet nights
        // leave no entries.
        if (removed > 0)
        {
            _logger.LogInformation("Removed {Count} account(s) that never completed registration.", removed);
            await _activityLogger.LogAsync(
                "user.registration.unconfirmed_purged",
                "User",
                comment: $"count={removed}").ConfigureAwait(false);
        }
    }
}
