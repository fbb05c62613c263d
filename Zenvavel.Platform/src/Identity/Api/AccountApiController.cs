/*
 * Serves the signed-in user's own account profile from GET api/core/account/me. Me reads the user
 * id from the NameIdentifier claim and loads the user through UserManager. It then collects roles,
 * effective permissions and the member profile, and maps them all into one AccountProfileModel.
 * Every failure (bad claim, missing or inactive user, missing profile) returns 401 with an
 * "unauthorized" error code instead of 404.
 */
using Zenvavel.Framework.Core;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

using Zenvavel.Platform.Features.Identity.Api;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Models;
using Zenvavel.Platform.Features.Identity.Services;
using Zenvavel.Framework.Web.Api;
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Security.Claims;

namespace Zenvavel.Platform.Features.Identity.Api;

/// <summary>
/// پروفایل کاربرِ جاری (<c>GET /api/core/account/me</c>)، ساخته‌شده روی همان UserManager.
/// </summary>
[ZenvavelApiGroup("core")]
[Route("api/core/account")]
public sealed class AccountApiController : ZenvavelApiControllerBase
{
    private readonly UserManager<AppUser> _userManager;
    /// <summary>
    /// Supplies the effective permission set, but Me only asks it for users outside the SuperAdmin
    /// role.
    /// </summary>
    private readonly IPermissionChecker _permissions;
    /// <summary>
    /// Builds the name, contact, completion and sign-in details; Me treats a null result from it as
    /// a lost account.
    /// </summary>
    private readonly MemberProfileService _profiles;

    public AccountApiController(
        UserManager<AppUser> userManager,
        IPermissionChecker permissions,
        MemberProfileService profiles)
    {
        _userManager = userManager;
        _permissions = permissions;
        _profiles = profiles;
    }

    [HttpGet("me")]
    [ProducesResponseType(typeof(ApiResponse<AccountProfileModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> Me(CancellationToken cancellationToken)
    {
        // A missing claim makes FindFirstValue yield null, and TryParse fails on null. Any value
        // that is not a GUID fails too, so both end in 401 before the database is touched.
        if (!Guid.TryParse(
                User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier),
                out var userId))
        {
            return Unauthorized(ApiResponse<object>.Fail(
                new ApiError("unauthorized", "نشست معتبر نیست."),
                CurrentCulture));
        }

        var user = await _userManager.FindByIdAsync(userId.ToString()).ConfigureAwait(false);
        // An inactive user gets the same 401 and message as a deleted one, so the response does
        // not show which case applied.
        if (user is null || !user.IsActive)
        {
            return Unauthorized(ApiResponse<object>.Fail(
                new ApiError("unauthorized", "این حساب دیگر در دسترس نیست."),
                CurrentCulture));
        }

        var roles = await _userManager.GetRolesAsync(user).ConfigureAwait(false);
        // The role name is matched without regard to case, so "superadmin" also sets the flag.
        var isSuperAdmin = roles.Contains("SuperAdmin", StringComparer.OrdinalIgnoreCase);
        // A superadmin skips the permission lookup and gets an empty set. Permissions in the
        // response is then empty, and IsSuperAdmin alone carries that status.
        var granted = isSuperAdmin
            ? new HashSet<string>(StringComparer.Ordinal)
            : await _permissions.GetEffectivePermissionsAsync(userId, cancellationToken).ConfigureAwait(false);

        // Loaded after roles and permissions, so a missing profile discards that earlier work and
        // still returns 401.
        var profile = await _profiles.GetAsync(user, cancellationToken).ConfigureAwait(false);
        if (profile is null)
        {
            return Unauthorized(ApiResponse<object>.Fail(
                new ApiError("unauthorized", "این حساب دیگر در دسترس نیست."),
                CurrentCulture));
        }

        // When DisplayName is blank, UserName is used instead, so "  " with user name "user1"
        // becomes "user1". Permissions are sorted ordinally, putting "B" before "a". MultiFactor
        // is true only if some "amr" claim is exactly "mfa"; "MFA" does not count.
        return ApiOk(new AccountProfileModel(
            Id: user.Id,
            UserName: user.UserName ?? string.Empty,
            FirstName: profile.FirstName,
            LastName: profile.LastName,
            DisplayName: string.IsNullOrWhiteSpace(user.DisplayName)
                ? (user.UserName ?? string.Empty)
                : user.DisplayName,
            Email: profile.Email,
            EmailConfirmed: profile.EmailConfirmed,
            PhoneNumber: profile.MobileNumber,
            PhoneNumberConfirmed: profile.PhoneNumberConfirmed,
            NationalCode: profile.NationalCode,
            AvatarMediaId: profile.AvatarMediaId,
            AvatarUrl: profile.AvatarUrl,
            RegistrationSource: new AccountRegistrationSourceModel(
                profile.RegistrationSource.Key,
                profile.RegistrationSource.DisplayName,
                profile.RegistrationSource.Icon),
            CreatedOnUtc: profile.CreatedOnUtc,
            ProfileCompletedOnUtc: profile.ProfileCompletedOnUtc,
            CompletionPercent: profile.CompletionPercent,
            MissingFields: profile.MissingFields,
            RequireVerifiedEmail: profile.RequireVerifiedEmail,
            RequireVerifiedMobile: profile.RequireVerifiedMobile,
            HasPassword: profile.HasPassword,
            ConnectedAccounts: new List<AccountSignInMethodModel>(profile.ConnectedAccounts.Select(
                account => new AccountSignInMethodModel(account.Scheme, account.DisplayName))),
            Roles: roles.ToArray(),
            Permissions: new List<string>(granted.Order(StringComparer.Ordinal)),
            MultiFactor: User.FindAll("amr").Any(
                claim => string.Equals(
                    claim.Value,
                    "mfa",
                    StringComparison.Ordinal)),
            IsSuperAdmin: isSuperAdmin
        ));
    }
}
