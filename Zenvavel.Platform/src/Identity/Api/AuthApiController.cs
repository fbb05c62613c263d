/*
 * Issues, rotates and revokes API bearer tokens. Token verifies the password with lockout
 * counting, then applies two-factor rules in a fixed order: enrollment required by policy, an
 * account flagged for two-factor with no usable credential, a lockout, a missing code, and finally
 * code verification. ApiTokenFactory then mints the token with the mfa flag that ApiTokenAssurance
 * later checks. Refresh redeems a refresh token and revokes its whole family when sign-in is no
 * longer permitted or the MFA policy now requires what the family lacks. Otherwise it mints a new
 * token carrying the family and absolute expiry forward. Every failure goes through
 * AuthenticationFailure as an ApiResponse envelope with an error code.
 */
using System.Security.Claims;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Api;

/// <summary>
/// The two-factor code is optional and capped at 32 characters. UseRecoveryCode is passed straight
/// to the verifier together with the code.
/// </summary>
public sealed record ApiLoginRequest
{
    [Required]
    public required string UserName { get; init; }

    [Required]
    public required string Password { get; init; }

    [StringLength(32, ErrorMessage = "کد ورود دومرحله‌ای معتبر نیست.")]
    public string? TwoFactorCode { get; init; }

    public bool UseRecoveryCode { get; init; }
}

/// <summary>
/// This type is shared by Refresh and Revoke, and the refresh token is capped at 256 characters.
/// </summary>
public sealed record ApiRefreshRequest
{
    [Required]
    [StringLength(256)]
    public required string RefreshToken { get; init; }
}

/// <summary>
/// The whole controller is anonymous and uses the login rate limiter, while Refresh and Revoke name
/// the refresh limiter on their own actions.
/// </summary>
[ZenvavelApiGroup("core")]
[Route("api/auth")]
[AllowAnonymous]
[EnableRateLimiting("zenvavel-login")]
public sealed class AuthApiController : ZenvavelApiControllerBase
{
    private readonly SignInManager<AppUser> _signInManager;
    private readonly UserManager<AppUser> _userManager;
    private readonly IUserTwoFactorManager _twoFactor;
    private readonly ISettingsService _settings;
    private readonly ApiTokenFactory _tokenFactory;
    private readonly ApiRefreshTokenService _refreshTokens;
    private readonly Zenvavel.Framework.Core.Api.IApiSecurityPolicyAccessor _security;
    private readonly ILoginSuccessRecorder _loginSuccess;

    public AuthApiController(
        SignInManager<AppUser> signInManager,
        UserManager<AppUser> userManager,
        IUserTwoFactorManager twoFactor,
        ISettingsService settings,
        ApiTokenFactory tokenFactory,
        ApiRefreshTokenService refreshTokens,
        Zenvavel.Framework.Core.Api.IApiSecurityPolicyAccessor security,
        ILoginSuccessRecorder loginSuccess)
    {
        _signInManager = signInManager;
        _userManager = userManager;
        _twoFactor = twoFactor;
        _settings = settings;
        _tokenFactory = tokenFactory;
        _refreshTokens = refreshTokens;
        _security = security;
        _loginSuccess = loginSuccess;
    }

    [HttpPost("token")]
    [ProducesResponseType(typeof(ApiResponse<ApiTokenResult>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status423Locked)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> Token(ApiLoginRequest request, CancellationToken cancellationToken)
    {
        // An invalid body is rejected before any user lookup.
        if (request is null || !ModelState.IsValid)
        {
            return ApiInvalidBody("نام کاربری و گذرواژه الزامی است.");
        }

        var user = await _userManager.FindByNameAsync(request.UserName);
        // Unknown and inactive users get the same response as a wrong password, so the response
        // does not reveal which case occurred.
        if (user is null || !user.IsActive)
        {
            return InvalidCredentials();
        }

        // lockoutOnFailure is true, so failed passwords count toward lockout, and a locked-out
        // user also fails here with the same invalid-credentials response.
        var password = await _signInManager.CheckPasswordSignInAsync(user, request.Password, true);
        if (!password.Succeeded)
        {
            return InvalidCredentials();
        }

        // status reflects the two-factor manager's credential state, which can disagree with the
        // identity record's TwoFactorEnabled flag; the check below handles that mismatch.
        var status = await _twoFactor.GetStatusAsync(user.Id, cancellationToken).ConfigureAwait(false);
        var settings = await _settings.GetAsync<TwoFactorSettings>(cancellationToken).ConfigureAwait(false);
        var mfaRequired = settings.Policy is TwoFactorPolicyMode.Required ||
                          !Enum.IsDefined(settings.Policy);
        // Example: with policy Required and no enrolled credential, a correct password still
        // returns 403 two_factor_enrollment_required.
        if (!status.IsEnabled && mfaRequired)
        {
            return AuthenticationFailure(
                StatusCodes.Status403Forbidden,
                "two_factor_enrollment_required",
                "برای دریافت توکن API ابتدا ورود دومرحله‌ای را در صفحهٔ امنیت حساب فعال کنید.");
        }

        // When the account is flagged for two-factor but has no usable credential, the endpoint
        // returns 503 rather than issuing a token without a second factor.
        if (!status.IsEnabled && user.TwoFactorEnabled)
        {
            return AuthenticationFailure(
                StatusCodes.Status503ServiceUnavailable,
                "two_factor_unavailable",
                "اعتبارنامهٔ ورود دومرحله‌ای این حساب در دسترس نیست؛ با مدیر سایت تماس بگیرید.");
        }

        var mfa = false;
        if (status.IsEnabled)
        {
            // A locked account is rejected before any code is examined or verified.
            if (status.LockedUntilUtc is not null)
            {
                return AuthenticationFailure(
                    StatusCodes.Status423Locked,
                    "two_factor_locked",
                    "ورود دومرحله‌ای این حساب موقتاً قفل شده است.");
            }

            if (string.IsNullOrWhiteSpace(request.TwoFactorCode))
            {
                return AuthenticationFailure(
                    StatusCodes.Status401Unauthorized,
                    "two_factor_required",
                    "کد برنامهٔ احراز هویت یا یک کد بازیابی لازم است.");
            }

            var verification = await _twoFactor
                .VerifyForStepUpAsync(
                    user,
                    request.TwoFactorCode,
                    request.UseRecoveryCode,
                    cancellationToken)
                .ConfigureAwait(false);
            // Only Accepted falls through the switch; every other result returns, and unlisted
            // values map to 401 invalid_two_factor_code.
            switch (verification)
            {
                case TotpVerificationResult.Locked:
                    return AuthenticationFailure(
                        StatusCodes.Status423Locked,
                        "two_factor_locked",
                        "ورود دومرحله‌ای این حساب موقتاً قفل شده است.");
                case TotpVerificationResult.SecretUnavailable:
                case TotpVerificationResult.NotEnabled:
                    return AuthenticationFailure(
                        StatusCodes.Status503ServiceUnavailable,
                        "two_factor_unavailable",
                        "اعتبارنامهٔ ورود دومرحله‌ای این حساب در دسترس نیست؛ با مدیر سایت تماس بگیرید.");
                case not TotpVerificationResult.Accepted:
                    return AuthenticationFailure(
                        StatusCodes.Status401Unauthorized,
                        "invalid_two_factor_code",
                        "کد برنامهٔ احراز هویت یا کد بازیابی درست نیست.");
            }

            // mfa becomes true only after a verified second factor. Otherwise the token carries
            // false, which ApiTokenAssurance accepts only when neither the user nor the policy
            // demands MFA.
            mfa = true;
        }

        // Null family and expiry arguments are passed here, unlike Refresh, which passes the
        // redeemed values. A null result maps to 503.
        var token = await _tokenFactory
            .CreateAsync(user, mfa, null, null, HttpContext, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        if (token is null)
        {
            return AuthenticationFailure(
                StatusCodes.Status503ServiceUnavailable,
                "two_factor_unavailable",
                "وضعیت امنیتی این حساب قابل اعتبارسنجی نیست؛ با مدیر سایت تماس بگیرید.");
        }

        // The successful login is recorded only after a token was actually created.
        await _loginSuccess.RecordAsync(user, "api-token", rememberMe: false, cancellationToken)
            .ConfigureAwait(false);
        return ApiOk(token);
    }

    [HttpPost("refresh")]
    [EnableRateLimiting("zenvavel-api-refresh")]
    [ProducesResponseType(typeof(ApiResponse<ApiTokenResult>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> Refresh(ApiRefreshRequest request, CancellationToken cancellationToken)
    {
        if (request is null || !ModelState.IsValid)
        {
            return ApiInvalidBody("توکن تازه‌سازی الزامی است.");
        }

        // This check runs after body validation and before redemption, so a presented token is not
        // redeemed when refresh is disabled.
        if (!_security.Current.RefreshTokensEnabled)
        {
            return AuthenticationFailure(
                StatusCodes.Status403Forbidden,
                "refresh_disabled",
                "صدور و تمدید توکن تازه‌سازی در این استقرار غیرفعال است.");
        }

        var redemption = await _refreshTokens
            .RedeemAsync(request.RefreshToken, cancellationToken)
            .ConfigureAwait(false);
        // A failed redemption and a redemption with no user get the same 401.
        if (!redemption.Succeeded || redemption.User is null)
        {
            return AuthenticationFailure(
                StatusCodes.Status401Unauthorized,
                "unauthorized",
                "توکن تازه‌سازی معتبر نیست؛ دوباره وارد شوید.");
        }

        // Revocation uses the redemption's FamilyId rather than only the presented token.
        if (await _userManager.IsLockedOutAsync(redemption.User).ConfigureAwait(false) ||
            !await _signInManager.CanSignInAsync(redemption.User).ConfigureAwait(false))
        {
            await _refreshTokens
                .RevokeFamilyAsync(redemption.FamilyId, "sign-in-not-permitted", cancellationToken)
                .ConfigureAwait(false);
            return AuthenticationFailure(
                StatusCodes.Status401Unauthorized,
                "unauthorized",
                "توکن تازه‌سازی معتبر نیست؛ دوباره وارد شوید.");
        }

        var settings = await _settings.GetAsync<TwoFactorSettings>(cancellationToken).ConfigureAwait(false);
        var mfaRequired = settings.Policy is TwoFactorPolicyMode.Required ||
                          !Enum.IsDefined(settings.Policy);
        // Example: a family issued without MFA under an optional policy, redeemed after the policy
        // becomes Required, has its family revoked and the client gets 403, so it must log in
        // again with a code.
        if (mfaRequired && !redemption.MultiFactor)
        {
            await _refreshTokens
                .RevokeFamilyAsync(redemption.FamilyId, "mfa-policy-tightened", cancellationToken)
                .ConfigureAwait(false);
            return AuthenticationFailure(
                StatusCodes.Status403Forbidden,
                "two_factor_enrollment_required",
                "سیاست ورود دومرحله‌ای تغییر کرده است؛ دوباره وارد شوید.");
        }

        // The redeemed FamilyId and AbsoluteExpiresAtUtc are passed on instead of the nulls Token
        // uses, along with the family's original MultiFactor flag.
        var result = await _tokenFactory.CreateAsync(
            redemption.User,
            redemption.MultiFactor,
            redemption.FamilyId,
            redemption.AbsoluteExpiresAtUtc,
            HttpContext,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return result is null
            ? AuthenticationFailure(
                StatusCodes.Status503ServiceUnavailable,
                "two_factor_unavailable",
                "وضعیت امنیتی این حساب قابل اعتبارسنجی نیست؛ با مدیر سایت تماس بگیرید.")
            : ApiOk(result);
    }

    [HttpPost("revoke")]
    [EnableRateLimiting("zenvavel-api-refresh")]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status200OK)]
    public async Task<IActionResult> Revoke(ApiRefreshRequest request, CancellationToken cancellationToken)
    {
        if (request is null || !ModelState.IsValid)
        {
            return ApiInvalidBody("توکن تازه‌سازی الزامی است.");
        }

        // The response is the same whatever the revoke call found, so it does not reveal whether
        // the token existed.
        await _refreshTokens.RevokeAsync(request.RefreshToken, cancellationToken).ConfigureAwait(false);
        return ApiOk<object>(new { Revoked = true });
    }

    private IActionResult InvalidCredentials()
    {
        return AuthenticationFailure(
            StatusCodes.Status401Unauthorized,
            "unauthorized",
            "نام کاربری یا گذرواژه نادرست است.");
    }

    private IActionResult AuthenticationFailure(
        int statusCode,
        string code,
        string message)
    {
        // The status code is set explicitly, and the error is wrapped in a failed ApiResponse that
        // carries CurrentCulture.
        return StatusCode(
            statusCode,
            ApiResponse<object>.Fail(new ApiError(code, message), CurrentCulture));
    }
}
