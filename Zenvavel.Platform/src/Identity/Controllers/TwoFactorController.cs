/*
 * Runs the second step of an admin sign-in after the primary credential check. Each action first
 * loads the pending two-factor sign-in from the coordinator and returns to login (or 404 for the
 * QR image) when there is none. Users not flagged for enrollment submit an authenticator or
 * recovery code. Flagged users start a TOTP enrollment, fetch its QR image and confirm it with a
 * code, then see their recovery codes. Before enrollment starts or is confirmed, the stored policy
 * is read again; if it no longer requires two-factor, the enrollment is dropped and the user is
 * signed in directly.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Identity.Models;
using Zenvavel.Platform.Features.Identity.Security;
using Zenvavel.Platform.Features.Identity.Services;

using QRCoder;

namespace Zenvavel.Platform.Features.Identity.Controllers;

/// <summary>
/// Callers hold only a pending sign-in here, so the class allows anonymous access and carries
/// AllowWithoutTwoFactor. NoStore keeps the setup secret, QR image and recovery codes out of HTTP
/// caches.
/// </summary>
[Area("Admin")]
[Route("admin/account/two-factor")]
[AllowAnonymous]
[AllowWithoutTwoFactor]
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
public sealed class TwoFactorController : Controller
{
    private readonly IUserTwoFactorManager _twoFactor;
    private readonly ITwoFactorSignInCoordinator _signInCoordinator;
    private readonly ILoginSuccessRecorder _loginSuccess;
    private readonly IActivityLogger _activityLogger;
    private readonly ISettingsService _settings;

    public TwoFactorController(
        IUserTwoFactorManager twoFactor,
        ITwoFactorSignInCoordinator signInCoordinator,
        ILoginSuccessRecorder loginSuccess,
        IActivityLogger activityLogger,
        ISettingsService settings)
    {
        _twoFactor = twoFactor;
        _signInCoordinator = signInCoordinator;
        _loginSuccess = loginSuccess;
        _activityLogger = activityLogger;
        _settings = settings;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(bool recovery = false)
    {
        // A null pending sign-in means no primary login is in progress or it has lapsed. Every
        // action checks this first.
        var pending = await _signInCoordinator.GetPendingAsync().ConfigureAwait(false);
        if (pending is null)
            return RedirectToLogin();

        SetPanelViewData(pending.ReturnUrl);

        // The recovery query flag only preselects recovery-code mode on the form. The POST reads
        // it back from the model.
        if (!pending.EnrollmentRequired)
        {
            return View(new TwoFactorLoginModel { UseRecoveryCode = recovery });
        }

        // The enrollment stays null until StartEnrollment creates one, so the view gets a null
        // Setup before that.
        var enrollment = await _twoFactor.GetPendingEnrollmentAsync(pending.User, HttpContext.RequestAborted)
            .ConfigureAwait(false);
        return View("Enrollment", new ForcedTwoFactorEnrollmentModel
        {
            Setup = enrollment is null ? null : BuildSetupModel(enrollment),
        });
    }

    [HttpPost("")]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("zenvavel-two-factor")]
    public async Task<IActionResult> Index(TwoFactorLoginModel input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var pending = await _signInCoordinator.GetPendingAsync().ConfigureAwait(false);
        if (pending is null)
            return RedirectToLogin();

        SetPanelViewData(pending.ReturnUrl);

        // A user who must enroll cannot skip it by posting a code. The redirect sends them back to
        // the GET, which shows the enrollment view.
        if (pending.EnrollmentRequired)
            return RedirectToAction(nameof(Index));

        if (!ModelState.IsValid)
        {
            // The submitted code is cleared so it is not echoed back into the re-rendered form.
            input.Code = string.Empty;
            return View(input);
        }

        var result = await _twoFactor.VerifyForStepUpAsync(
            pending.User,
            input.Code,
            input.UseRecoveryCode,
            HttpContext.RequestAborted).ConfigureAwait(false);

        // Only Accepted continues. Every other result stays on the form with a message from
        // VerificationError.
        if (result is not TotpVerificationResult.Accepted)
        {
            ModelState.AddModelError(string.Empty, VerificationError(result));
            input.Code = string.Empty;
            return View(input);
        }

        // Sign-in is completed before the success is recorded, and only then does the user leave
        // for the return URL.
        await _signInCoordinator.CompleteEnrollmentSignInAsync(pending).ConfigureAwait(false);
        await _loginSuccess.RecordAsync(
            pending.User,
            pending.LoginChannel,
            pending.RememberMe,
            HttpContext.RequestAborted).ConfigureAwait(false);
        return LocalRedirect(SafeLocalReturnUrl(pending.ReturnUrl));
    }

    [HttpPost("enroll/start")]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("zenvavel-two-factor")]
    public async Task<IActionResult> StartEnrollment()
    {
        var pending = await _signInCoordinator.GetPendingAsync().ConfigureAwait(false);
        if (pending is null)
            return RedirectToLogin();
        // Only users flagged for enrollment may start one. Others go back to the code form.
        if (!pending.EnrollmentRequired)
            return RedirectToAction(nameof(Index));

        // A non-null result means the policy was relaxed and the user has already been signed in
        // and redirected. No enrollment is begun in that case.
        var redirect = await CompleteIfEnrollmentNoLongerRequiredAsync(pending).ConfigureAwait(false);
        if (redirect is not null) return redirect;

        await _twoFactor.BeginEnrollmentAsync(pending.User, HttpContext.RequestAborted).ConfigureAwait(false);
        await _activityLogger.LogAsync(
            "user.two_factor.enrollment_started",
            nameof(pending.User),
            pending.User.Id.ToString()).ConfigureAwait(false);

        // Redirecting to the GET lets Index find the new pending enrollment and render its setup
        // details.
        return RedirectToAction(nameof(Index));
    }

    [HttpGet("enroll/qr")]
    public async Task<IActionResult> EnrollmentQrCode()
    {
        var pending = await _signInCoordinator.GetPendingAsync().ConfigureAwait(false);
        // The property pattern rejects both a missing pending sign-in and one that does not
        // require enrollment. Because this is an image endpoint, it answers 404 rather than
        // redirecting.
        if (pending is not { EnrollmentRequired: true })
            return NotFound();

        var enrollment = await _twoFactor.GetPendingEnrollmentAsync(pending.User, HttpContext.RequestAborted)
            .ConfigureAwait(false);
        if (enrollment is null)
            return NotFound();

        // The PNG encodes the enrollment URI that the authenticator app scans.
        return File(BuildQrCode(enrollment.EnrollmentUri), "image/png");
    }

    [HttpPost("enroll/confirm")]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("zenvavel-two-factor")]
    public async Task<IActionResult> ConfirmEnrollment(TwoFactorCodeInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var pending = await _signInCoordinator.GetPendingAsync().ConfigureAwait(false);
        if (pending is null)
            return RedirectToLogin();

        // Panel view data is set before any early return so that every rendered view has it.
        SetPanelViewData(pending.ReturnUrl);
        if (!pending.EnrollmentRequired)
            return RedirectToAction(nameof(Index));

        var redirect = await CompleteIfEnrollmentNoLongerRequiredAsync(pending).ConfigureAwait(false);
        if (redirect is not null) return redirect;

        var enrollment = await _twoFactor.GetPendingEnrollmentAsync(pending.User, HttpContext.RequestAborted)
            .ConfigureAwait(false);
        // Without a pending enrollment the view is shown with no Setup and a message asking the
        // user to start again.
        if (enrollment is null)
        {
            ModelState.AddModelError(
                string.Empty,
                "درخواست راه‌اندازی پیدا نشد یا منقضی شده است. دوباره شروع کنید.");
            return View("Enrollment", new ForcedTwoFactorEnrollmentModel());
        }

        // On invalid input the current enrollment is shown again, so the user keeps the same
        // secret and QR code.
        if (!ModelState.IsValid)
        {
            input.Code = string.Empty;
            return View("Enrollment", new ForcedTwoFactorEnrollmentModel { Setup = BuildSetupModel(enrollment) });
        }

        var result = await _twoFactor.ConfirmEnrollmentAsync(
            pending.User,
            input.Code,
            HttpContext.RequestAborted).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            // The enrollment is read again instead of reusing the earlier copy, so the view shows
            // its state after the failed attempt. If none remains, Setup is null.
            ModelState.AddModelError(string.Empty, ConfirmationError(result.Failure));
            input.Code = string.Empty;
            var latest = await _twoFactor.GetPendingEnrollmentAsync(pending.User, HttpContext.RequestAborted)
                .ConfigureAwait(false);
            return View("Enrollment", new ForcedTwoFactorEnrollmentModel
            {
                Setup = latest is null ? null : BuildSetupModel(latest),
            });
        }

        // After a successful confirmation the order is: finish sign-in, log the enablement, record
        // the login success. Then the recovery codes are rendered instead of redirecting, and the
        // user moves on through ContinueUrl.
        await _signInCoordinator.CompleteEnrollmentSignInAsync(pending).ConfigureAwait(false);
        await _activityLogger.LogAsync(
            "user.two_factor.enabled",
            nameof(pending.User),
            pending.User.Id.ToString()).ConfigureAwait(false);

        await _loginSuccess.RecordAsync(
            pending.User,
            pending.LoginChannel,
            pending.RememberMe,
            HttpContext.RequestAborted).ConfigureAwait(false);
        return View("RecoveryCodes", new TwoFactorRecoveryCodesModel
        {
            Codes = result.RecoveryCodes,
            AccountLabel = pending.User.UserName ?? pending.User.Email ?? pending.User.Id.ToString(),
            ContinueUrl = SafeLocalReturnUrl(pending.ReturnUrl),
        });
    }

    [HttpPost("enroll/cancel")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CancelEnrollment()
    {
        var pending = await _signInCoordinator.GetPendingAsync().ConfigureAwait(false);
        // Without a pending sign-in nothing is cancelled or logged. The two-factor user cookie is
        // still signed out either way.
        if (pending is not null)
        {
            await _twoFactor.CancelPendingEnrollmentAsync(pending.User.Id, HttpContext.RequestAborted)
                .ConfigureAwait(false);
            await _activityLogger.LogAsync(
                "user.two_factor.enrollment_canceled",
                nameof(pending.User),
                pending.User.Id.ToString()).ConfigureAwait(false);
        }

        await HttpContext.SignOutAsync(IdentityConstants.TwoFactorUserIdScheme).ConfigureAwait(false);
        return RedirectToLogin();
    }

    /// <summary>
    /// The URLs go through Url.Content so they include the app's path base. IsForced marks this as
    /// the mandatory enrollment form.
    /// </summary>
    private TotpSetupModel BuildSetupModel(TotpEnrollment enrollment) => new()
    {
        SecretBase32 = enrollment.SecretBase32,
        QrCodeUrl = Url.Content("~/admin/account/two-factor/enroll/qr"),
        ExpiresOnUtc = enrollment.ExpiresOnUtc,
        ConfirmAction = Url.Content("~/admin/account/two-factor/enroll/confirm"),
        CancelAction = Url.Content("~/admin/account/two-factor/enroll/cancel"),
        IsForced = true,
    };

    private IActionResult RedirectToLogin()
        => RedirectToAction("Login", "Account", new { area = "Admin" });

    private string SafeLocalReturnUrl(string? returnUrl)
        => Url.IsLocalUrl(returnUrl) ? returnUrl! : Url.Content("~/admin");

    /// <summary>
    /// Returns null to mean "carry on with enrollment". Otherwise it returns the redirect for a
    /// user whose enrollment requirement has been lifted.
    /// </summary>
    private async Task<IActionResult?> CompleteIfEnrollmentNoLongerRequiredAsync(
        TwoFactorPendingSignIn pending)
    {
        // A user who already has two-factor enabled is left on the enrollment path.
        if (pending.User.TwoFactorEnabled)
            return null;

        var policy = await _settings.GetAsync<TwoFactorSettings>(HttpContext.RequestAborted)
            .ConfigureAwait(false);
        // An out-of-range stored policy is handled like Required, so enrollment stays in force.
        if (!Enum.IsDefined(policy.Policy) || policy.Policy is TwoFactorPolicyMode.Required)
            return null;

        // The pending enrollment is cancelled before signing in, so no half-finished secret is
        // left behind.
        await _twoFactor.CancelPendingEnrollmentAsync(pending.User.Id, HttpContext.RequestAborted)
            .ConfigureAwait(false);
        var completion = await _signInCoordinator.SignInAfterPrimaryAsync(
            pending.User,
            pending.RememberMe,
            pending.LoginChannel,
            pending.ReturnUrl,
            pending.AuthenticationMethod,
            HttpContext.RequestAborted).ConfigureAwait(false);
        // Any outcome other than SignedIn returns to Index, which acts on whatever pending state
        // the coordinator now holds.
        if (completion != CoordinatedSignInOutcome.SignedIn)
            return RedirectToAction(nameof(Index));

        await _loginSuccess.RecordAsync(
            pending.User,
            pending.LoginChannel,
            pending.RememberMe,
            HttpContext.RequestAborted).ConfigureAwait(false);
        return LocalRedirect(SafeLocalReturnUrl(pending.ReturnUrl));
    }

    private void SetPanelViewData(string? returnUrl)
    {
        // The request path base is stripped so MyPanelPaths sees an app-relative path. With
        // PathBase "/app", "/APP/my/orders" becomes "/my/orders", because the match ignores case.
        var local = returnUrl;
        var pathBase = Request.PathBase.Value;
        if (!string.IsNullOrEmpty(pathBase)
            && local is not null
            && local.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase))
            local = local[pathBase.Length..];

        var myPanel = MyPanelPaths.IsMyPanel(local, HttpContext);
        ViewData["AuthPanelTitle"] = myPanel ? "پنل کاربری" : "پنل مدیریت";
        // HomeFor's result is prefixed with "~" so Url.Content resolves it against the path base.
        ViewData["AuthPanelHome"] = Url.Content(
            myPanel ? "~" + MyPanelPaths.HomeFor(local, HttpContext) : "~/admin");
    }

    /// <summary>
    /// Builds the image with error correction level M, 8 pixels per module and a quiet-zone border.
    /// The generator, data and renderer are disposed when the method returns.
    /// </summary>
    private static byte[] BuildQrCode(string enrollmentUri)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(enrollmentUri, QRCodeGenerator.ECCLevel.M);
        using var qr = new PngByteQRCode(data);
        return qr.GetGraphic(8, drawQuietZones: true);
    }

    /// <summary>
    /// Each known confirmation failure maps to its own message. Any other value gets the generic
    /// retry message.
    /// </summary>
    private static string ConfirmationError(TotpConfirmationFailure failure) => failure switch
    {
        TotpConfirmationFailure.NotStarted => "راه‌اندازی آغاز نشده است. دوباره شروع کنید.",
        TotpConfirmationFailure.Expired => "زمان راه‌اندازی تمام شده است. یک کد QR تازه بسازید.",
        TotpConfirmationFailure.InvalidCode => "کد برنامهٔ احراز هویت درست نیست یا منقضی شده است.",
        TotpConfirmationFailure.Locked => "به‌دلیل تلاش‌های ناموفق، تأیید دومرحله‌ای ۱۵ دقیقه قفل شده است.",
        TotpConfirmationFailure.Conflict => "این تنظیم هم‌زمان در جای دیگری تغییر کرد. دوباره تلاش کنید.",
        _ => "تأیید برنامهٔ احراز هویت انجام نشد. دوباره تلاش کنید.",
    };

    /// <summary>
    /// Results without a specific case, including rejected codes, share one message. The caller
    /// never passes Accepted.
    /// </summary>
    private static string VerificationError(TotpVerificationResult result) => result switch
    {
        TotpVerificationResult.Locked =>
            "به‌دلیل تلاش‌های ناموفق، ورود دومرحله‌ای ۱۵ دقیقه قفل شده است.",
        TotpVerificationResult.NotEnabled =>
            "ورود دومرحله‌ای برای این حساب فعال نیست.",
        TotpVerificationResult.SecretUnavailable =>
            "کلید این حساب قابل خواندن نیست؛ با مدیر سایت تماس بگیرید.",
        _ => "کد واردشده درست نیست یا قبلاً استفاده شده است.",
    };
}
