using Microsoft.AspNetCore.Identity;

using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// When self-registration is disabled, blocks sign-in until an administrator confirms the account.
/// Administrator-created accounts are confirmed immediately.
/// </summary>
internal sealed class RegistrationUserConfirmation : IUserConfirmation<AppUser> {
    private readonly ISettingsService settings;

    public RegistrationUserConfirmation(ISettingsService settings) {
        this.settings = settings;
    }

    /// <summary>
    /// Returns true for every account while self-registration is on; otherwise only accounts
    /// flagged as administrator-created may sign in. The settings are read on every call, so a
    /// change applies to the next sign-in.
    /// </summary>
    public async Task<bool> IsConfirmedAsync(UserManager<AppUser> manager, AppUser user) {
        RegistrationConfirmationSettings snapshot = await settings.GetAsync<RegistrationConfirmationSettings>().ConfigureAwait(false);
        return snapshot.AllowSelfRegistration || user.IsAdminCreated;
    }
}
