using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Scheduling;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Recurring-job catalogue for the identity feature.
///
/// !RunMissedOccurrence: these are plain cleanup jobs — there is no point stacking
/// two copies, and a missed run is simply caught up by the next one.
/// </summary>
internal sealed class IdentityRecurringJobs : IRecurringJobProvider
{
    public IEnumerable<RecurringJobDefinition> GetRecurringJobs()
    {
        return
        [
            // Expired challenges stop verifying the moment they pass their expiry, so this
            // job only reclaims storage. There is nothing to roll back and no account
            // state involved, which is why losing a day of runs costs nothing.
            new RecurringJobDefinition("identity.otp.purge", typeof(OtpChallengePurgeJob), CronExpressions.Daily(4, 10))
            {
                DisplayName = "پاک‌سازی کدهای یک‌بارمصرف",
                Queue = "low",
                RunMissedOccurrence = false,
            },
            new RecurringJobDefinition("identity.registration.purge", typeof(RegistrationConfirmationPurgeJob), CronExpressions.Daily(4, 25))
            {
                DisplayName = "پاک‌سازی تأییدهای ثبت‌نام",
                Queue = "low",
                RunMissedOccurrence = false,
            },
            new RecurringJobDefinition("identity.api-refresh-tokens.purge", typeof(ApiRefreshTokenPurgeJob), CronExpressions.Daily(4, 40))
            {
                DisplayName = "پاک‌سازی توکن‌های تازه‌سازی API",
                Queue = "low",
                RunMissedOccurrence = false,
            },
        ];
    }
}
