/*
 * Shows a profile-completion banner to signed-in users, but only when the external-auth settings
 * enable it. Each guard returns empty content, so the layout renders nothing: unauthenticated,
 * banner disabled, user not found, or nothing missing. The registration-confirmation settings
 * decide whether a verified email and mobile count as required. MemberProfileCompletion then lists
 * the missing fields and computes the percentage that is shown.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Models;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Components;

/// <summary>Compact profile-completion call-to-action for signed-in users.</summary>
public sealed class ProfileCompletionBannerViewComponent(
    UserManager<AppUser> userManager,
    ISettingsService settings) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync()
    {
        if (UserClaimsPrincipal?.Identity?.IsAuthenticated != true) return Content(string.Empty);
        var externalSettings = await settings.GetAsync<ExternalAuthSettings>(HttpContext.RequestAborted);
        if (!externalSettings.ShowProfileCompletionBanner) return Content(string.Empty);
        var user = await userManager.GetUserAsync(UserClaimsPrincipal);
        if (user is null) return Content(string.Empty);
        var registrationSettings = await settings.GetAsync<RegistrationConfirmationSettings>(HttpContext.RequestAborted);
        // The policy is built per call from current settings, so changing the verification
        // requirements changes which fields count as missing.
        var policy = new ProfileCompletionPolicy(registrationSettings.RequireVerifiedEmail, registrationSettings.RequireVerifiedMobile);
        var missing = MemberProfileCompletion.EvaluateFields(user, policy);
        // The banner appears only when at least one field is missing, even if the percentage would
        // be below 100 for other reasons.
        return missing.Count == 0 ? Content(string.Empty)
            : View(new ProfileCompletionBannerModel(MemberProfileCompletion.Percent(user, policy), missing));
    }
}
