using Microsoft.AspNetCore.Identity;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Clears the failed-attempt evidence a successful sign-in answers, and writes the sign-in with its channel
/// to the activity log.
/// </summary>
internal sealed class LoginSuccessRecorder(
    UserManager<AppUser> userManager,
    IActivityLogger activityLogger) : ILoginSuccessRecorder
{
    public async Task RecordAsync(AppUser user, string channel, bool rememberMe, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Channels other than the password form never pass through Identity's own reset.
        if (user.AccessFailedCount > 0)
        {
            await userManager.ResetAccessFailedCountAsync(user).ConfigureAwait(false);
        }

        await activityLogger.LogAsync(
                "user.login",
                "User",
                user.Id.ToString(),
                $"channel={channel}; remember={(rememberMe ? "yes" : "no")}",
                cancellationToken)
            .ConfigureAwait(false);
    }
}
