using Microsoft.AspNetCore.Identity;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// IdentityOptions.User.RequireUniqueEmail is global: it would reject adding
/// phone-only accounts once two users hold an empty email. This validator
/// keeps the duplicate check but allows a missing or empty email.
/// </summary>
internal sealed class OptionalEmailUserValidator : IUserValidator<AppUser>
{
    public async Task<IdentityResult> ValidateAsync(UserManager<AppUser> manager, AppUser user)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(user);

        var email = await manager.GetEmailAsync(user).ConfigureAwait(false);
        // A null, empty or whitespace email is accepted without a format or duplicate check, so
        // several phone-only accounts can coexist.
        if (string.IsNullOrWhiteSpace(email))
        {
            return IdentityResult.Success;
        }

        if (!new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(email))
        {
            return IdentityResult.Failed(manager.ErrorDescriber.InvalidEmail(email));
        }

        // Finding the user's own row is not a conflict; only another id holding the same email
        // fails, which keeps updates to an existing user valid.
        var owner = await manager.FindByEmailAsync(email).ConfigureAwait(false);
        if (owner is { } && owner.Id != user.Id)
        {
            return IdentityResult.Failed(manager.ErrorDescriber.DuplicateEmail(email));
        }

        return IdentityResult.Success;
    }
}
