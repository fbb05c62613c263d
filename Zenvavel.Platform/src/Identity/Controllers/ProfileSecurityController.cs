/*
 * Lets a signed-in user enrol, confirm, replace and disable a TOTP authenticator, and regenerate
 * recovery codes, on top of a two-factor service that holds the secrets, the pending enrollment
 * and the lockout state. Enrollment runs as start, setup page with QR image, then confirm, with
 * redirects between the steps; a pending enrollment created by the start step is what the setup,
 * QR and confirm steps look up. Before a first factor exists, these steps require a recent primary
 * sign-in, and otherwise the session is ended and the user is sent to log in again. Once a factor
 * is enabled, regenerating codes, replacing the authenticator and disabling all pass through a
 * shared step-up check that asks for a current TOTP or recovery code before anything changes. The
 * site policy setting is read on several paths and can block new enrollments or disabling.
 */
using System.Threading.Channels;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Localization;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Models;
using Zenvavel.Platform.Features.Identity.Services;

using QRCoder;

namespace Zenvavel.Platform.Features.Identity.Controllers;

/// <summary>
/// Lets the authenticated user manage the TOTP second factor attached to their local account.
/// </summary>
[Area("My")]
[Route("my/profile/security")]
[Route("{culture:contentCulture}/my/profile/security")]
[Authorize]
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
public sealed class ProfileSecurityController : Controller {
   /// <summary>
   /// Every dependency is injected and held for the request; the two-factor service owns all factor
   /// state, so this controller keeps none of its own between requests.
   /// </summary>
   private readonly UserManager<AppUser> userManager;
   private readonly IUserTwoFactorManager twoFactor;
   private readonly ITwoFactorSignInCoordinator signInCoordinator;
   private readonly ISettingsService settings;
   private readonly IActivityLogger activityLogger;
   private readonly IClock clock;
   private readonly ITranslator translator;

   public ProfileSecurityController(
      UserManager<AppUser> userManager,
      IUserTwoFactorManager twoFactor,
      ITwoFactorSignInCoordinator signInCoordinator,
      ISettingsService settings,
      IActivityLogger activityLogger,
      IClock clock,
      ITranslator translator) {
      this.userManager = userManager;
      this.twoFactor = twoFactor;
      this.signInCoordinator = signInCoordinator;
      this.settings = settings;
      this.activityLogger = activityLogger;
      this.clock = clock;
      this.translator = translator;
   }

   [HttpGet("")]
   public async Task<IActionResult> Index() {
      // Resolves the user behind the cookie; a null result means the principal no longer maps to a
      // stored user, and Challenge sends it back through authentication.
      var user = await CurrentUserAsync().ConfigureAwait(false);
      if (user is null) return Challenge();

      SetBreadcrumb("امنیت حساب");
      var model = await BuildSecurityModelAsync(user).ConfigureAwait(false);
      return View(model);
   }

   [HttpPost("totp/start")]
   [ValidateAntiForgeryToken]
   [EnableRateLimiting("zenvavel-two-factor")]
   public async Task<IActionResult> StartEnrollment() {
      var user = await CurrentUserAsync().ConfigureAwait(false);
      if (user is null) return Challenge();

      // An account that already has a factor is sent to the replace flow, which demands a step-up
      // code first, so starting afresh cannot be used to swap the factor without proving the
      // current one.
      var status = await twoFactor.GetStatusAsync(user.Id, HttpContext.RequestAborted).ConfigureAwait(false);
      if (status.IsEnabled) return RedirectToAction(nameof(ReplaceAuthenticator));

      // Only a policy of Disabled blocks a new enrollment here; any other policy value lets the
      // start continue.
      if (await settings.GetAsync<TwoFactorSettings>(HttpContext.RequestAborted).ConfigureAwait(false)
         is { Policy: TwoFactorPolicyMode.Disabled }) {
         TempData["Error"] = "فعال\u200Cسازی تازهٔ ورود دومرحله\u200Cای در تنظیمات سایت غیرفعال است.";
         return RedirectToAction(nameof(Index));
      }

      // With no factor yet, only the password session protects this step, so it must be recent;
      // otherwise the session is dropped and a fresh login is required.
      if (!TwoFactorSignInCoordinator.HasRecentPrimaryAuthentication(User, clock.UtcNow))
         return await RedirectForFreshPrimaryAsync().ConfigureAwait(false);

      // Creates the pending enrollment that Setup, QrCode and ConfirmEnrollment look up; the
      // redirect afterwards keeps the POST from being resubmitted on refresh.
      await twoFactor.BeginEnrollmentAsync(user, HttpContext.RequestAborted).ConfigureAwait(false);
      await activityLogger.LogAsync("user.two_factor.enrollment_started", "User", user.Id.ToString()).ConfigureAwait(false);
      return RedirectToAction(nameof(Setup));
   }

   [HttpGet("totp/setup")]
   public async Task<IActionResult> Setup() {
      var user = await CurrentUserAsync().ConfigureAwait(false);
      if (user is null) return Challenge();

      // A null enrollment covers both one that was never started and one past its expiry, and both
      // get the same restart message.
      var enrollment = await twoFactor.GetPendingEnrollmentAsync(user, HttpContext.RequestAborted).ConfigureAwait(false);
      if (enrollment is null) {
         TempData["Error"] = "درخواست راه\u200Cاندازی پیدا نشد یا منقضی شده است. دوباره شروع کنید.";
         return RedirectToAction(nameof(Index));
      }

      var status = await twoFactor.GetStatusAsync(user.Id, HttpContext.RequestAborted).ConfigureAwait(false);
      // The recent-login check is skipped when a factor is already enabled, because that user
      // reached this page through the step-up challenge in the replace flow.
      if (!status.IsEnabled && !TwoFactorSignInCoordinator.HasRecentPrimaryAuthentication(User, clock.UtcNow))
         return await RedirectForFreshPrimaryAsync().ConfigureAwait(false);

      SetBreadcrumb("راه\u200Cاندازی برنامهٔ احراز هویت");
      // isForced is always false from this controller; isReplacement tells the view whether an
      // existing factor is being swapped.
      return View(BuildSetupModel(enrollment, isForced: false, status.IsEnabled));
   }

   /// <summary>
   /// The QR PNG, produced on each request and never written to the disk.
   /// </summary>
   [HttpGet("totp/qr")]
   public async Task<IActionResult> QrCode() {
      var user = await CurrentUserAsync().ConfigureAwait(false);
      // Returns a bare 401 rather than a login redirect, since this URL is loaded as an image by
      // the setup page.
      if (user is null) return Unauthorized();

      var enrollment = await twoFactor.GetPendingEnrollmentAsync(user, HttpContext.RequestAborted).ConfigureAwait(false);
      if (enrollment is null) return NotFound();

      var status = await twoFactor.GetStatusAsync(user.Id, HttpContext.RequestAborted).ConfigureAwait(false);
      // The session qualifies when a factor is already enabled or the primary login is recent,
      // matching the checks Setup and ConfirmEnrollment apply before showing the same secret.
      var aal2Session = status.IsEnabled || TwoFactorSignInCoordinator.HasRecentPrimaryAuthentication(User, clock.UtcNow);
      if (!aal2Session) {
         // On failure the application cookie is removed as well, so the stale session cannot keep
         // requesting the image.
         await HttpContext.SignOutAsync(IdentityConstants.ApplicationScheme).ConfigureAwait(false);
         return Unauthorized();
      }

      // The PNG is rebuilt from the enrollment URI on every call and returned straight in the
      // response.
      return File(BuildQrCode(enrollment.EnrollmentUri), "image/png");
   }

   [HttpPost("totp/confirm")]
   [ValidateAntiForgeryToken]
   [EnableRateLimiting("zenvavel-two-factor")]
   public async Task<IActionResult> ConfirmEnrollment(TwoFactorCodeInput input) {
      // Throws if model binding supplied no input object at all.
      ArgumentNullException.ThrowIfNull(input);
      var user = await CurrentUserAsync().ConfigureAwait(false);
      if (user is null) return Challenge();

      var enrollment = await twoFactor.GetPendingEnrollmentAsync(user, HttpContext.RequestAborted).ConfigureAwait(false);
      if (enrollment is null) {
         TempData["Error"] = "درخواست راه\u200Cاندازی پیدا نشد یا منقضی شده است. دوباره شروع کنید.";
         return RedirectToAction(nameof(Index));
      }

      var status = await twoFactor.GetStatusAsync(user.Id, HttpContext.RequestAborted).ConfigureAwait(false);
      if (!status.IsEnabled && !TwoFactorSignInCoordinator.HasRecentPrimaryAuthentication(User, clock.UtcNow)) {
         // The submitted code is blanked on each unsuccessful path so the form never echoes it
         // back.
         input.Code = string.Empty;
         return await RedirectForFreshPrimaryAsync().ConfigureAwait(false);
      }

      SetBreadcrumb("راه\u200Cاندازی برنامهٔ احراز هویت");
      // Format errors from the input model re-render the setup page with the same pending
      // enrollment, without touching the service.
      if (!ModelState.IsValid) {
         input.Code = string.Empty;
         return View(nameof(Setup), BuildSetupModel(enrollment, isForced: false, status.IsEnabled));
      }

      // The site policy is re-read at the moment of proof, so a new enrollment is refused once the policy was disabled.
      var settingsPair = await settings.GetAsync<TwoFactorSettings>(HttpContext.RequestAborted).ConfigureAwait(false);
      // Disabled policy only stops first-time enrollments; an account replacing an existing factor
      // may still confirm.
      if (settingsPair is { Policy: TwoFactorPolicyMode.Disabled } && !status.IsEnabled) {
         input.Code = string.Empty;
         ModelState.AddModelError(string.Empty, "سیاست ورود دومرحله\u200Cای سایت تغییر کرده است و این راه\u200Cاندازی دیگر قابل تأیید نیست.");
         return View(nameof(Setup), BuildSetupModel(enrollment, isForced: false, status.IsEnabled));
      }

      var result = await twoFactor.ConfirmEnrollmentAsync(user, input.Code, HttpContext.RequestAborted)
         .ConfigureAwait(false);
      if (!result.Succeeded) {
         ModelState.AddModelError(string.Empty, ConfirmationError(result.Failure));
         input.Code = string.Empty;
         // The pending enrollment is read again after a failed confirmation, because the failure
         // may have expired or removed it; if it is gone, the user is sent back to the overview
         // with the message in TempData.
         var pending = await twoFactor.GetPendingEnrollmentAsync(user, HttpContext.RequestAborted).ConfigureAwait(false);
         if (pending is null) {
            TempData["Error"] = ConfirmationError(result.Failure);
            return RedirectToAction(nameof(Index));
         }

         return View(nameof(Setup), BuildSetupModel(pending, isForced: false, status.IsEnabled));
      }

      // After success the current session is reissued as multi-factor, so it reflects the newly
      // enabled factor.
      await signInCoordinator.ReissueCurrentSessionAsync(user, multiFactor: true).ConfigureAwait(false);
      await activityLogger.LogAsync("user.two_factor.enabled", "User", user.Id.ToString()).ConfigureAwait(false);

      SetBreadcrumb("کدهای بازیابی");
      // On success the result is expected to carry the recovery codes; they are rendered directly
      // instead of redirecting.
      return View("RecoveryCodes", BuildRecoveryCodesModel(user, result.RecoveryCodes!));
   }

   [HttpPost("totp/cancel")]
   [ValidateAntiForgeryToken]
   public async Task<IActionResult> CancelEnrollment() {
      var user = await CurrentUserAsync().ConfigureAwait(false);
      if (user is null) return Challenge();

      // Only the pending enrollment is discarded; an already enabled factor and its recovery codes
      // stay as they were.
      await twoFactor.CancelPendingEnrollmentAsync(user.Id, HttpContext.RequestAborted).ConfigureAwait(false);
      TempData["Success"] = "راه\u200Cاندازی ناتمام لغو شد؛ تنظیمات فعلی حساب تغییر نکرد.";
      return RedirectToAction(nameof(Index));
   }

   /// <summary>
   /// The GET forms only render the challenge; the recovery flag chooses whether the form asks for
   /// a recovery code instead of a TOTP code.
   /// </summary>
   [HttpGet("totp/recovery-codes/regenerate")]
   public Task<IActionResult> RegenerateRecoveryCodes(bool recovery = false) =>
      ShowManagementChallengeAsync(TwoFactorManagementOperation.RegenerateRecoveryCodes, recovery);

   [HttpPost("totp/recovery-codes/regenerate")]
   [ValidateAntiForgeryToken]
   [EnableRateLimiting("zenvavel-two-factor")]
   public Task<IActionResult> RegenerateRecoveryCodes(TwoFactorManagementChallengeModel input) =>
      RunManagementChallengeAsync(input, TwoFactorManagementOperation.RegenerateRecoveryCodes);

   [HttpGet("totp/replace")]
   public Task<IActionResult> ReplaceAuthenticator(bool recovery = false) =>
      ShowManagementChallengeAsync(TwoFactorManagementOperation.ReplaceAuthenticator, recovery);

   [HttpPost("totp/replace")]
   [ValidateAntiForgeryToken]
   [EnableRateLimiting("zenvavel-two-factor")]
   public Task<IActionResult> ReplaceAuthenticator(TwoFactorManagementChallengeModel input) =>
      RunManagementChallengeAsync(input, TwoFactorManagementOperation.ReplaceAuthenticator);

   [HttpGet("totp/disable")]
   public async Task<IActionResult> Disable(bool recovery = false) {
      var twoFactorSettings = await settings.GetAsync<TwoFactorSettings>(HttpContext.RequestAborted).ConfigureAwait(false);
      // Enum.IsDefined treats a stored policy value outside the enum like Required, so an
      // unrecognised setting never permits disabling.
      if (!Enum.IsDefined(twoFactorSettings.Policy) || twoFactorSettings.Policy == TwoFactorPolicyMode.Required) {
         TempData["Error"] = "سیاست سایت اجازهٔ غیرفعال\u200Cکردن ورود دومرحله\u200Cای را نمی\u200Cدهد.";
         return RedirectToAction(nameof(Index));
      }

      return await ShowManagementChallengeAsync(TwoFactorManagementOperation.Disable, recovery).ConfigureAwait(false);
   }

   [HttpPost("totp/disable")]
   [ValidateAntiForgeryToken]
   [EnableRateLimiting("zenvavel-two-factor")]
   public async Task<IActionResult> Disable(TwoFactorManagementChallengeModel input) {
      var twoFactorSettings = await settings.GetAsync<TwoFactorSettings>(HttpContext.RequestAborted).ConfigureAwait(false);
      // The policy is checked again on POST, so a request posted after the policy changed to
      // Required is still refused.
      if (!Enum.IsDefined(twoFactorSettings.Policy) || twoFactorSettings.Policy == TwoFactorPolicyMode.Required) {
         TempData["Error"] = "سیاست سایت اجازهٔ غیرفعال\u200Cکردن ورود دومرحله\u200Cای را نمی\u200Cدهد.";
         return RedirectToAction(nameof(Index));
      }

      return await RunManagementChallengeAsync(input, TwoFactorManagementOperation.Disable).ConfigureAwait(false);
   }

   private async Task<IActionResult> ShowManagementChallengeAsync(TwoFactorManagementOperation operation, bool recovery) {
      var user = await CurrentUserAsync().ConfigureAwait(false);
      if (user is null) return Challenge();
      // Every management operation requires an enabled factor; without one there is nothing to
      // step up against.
      if (!(await twoFactor.GetStatusAsync(user.Id, HttpContext.RequestAborted).ConfigureAwait(false)).IsEnabled) {
         TempData["Error"] = "ورود دومرحله\u200Cای برای این حساب فعال نیست.";
         return RedirectToAction(nameof(Index));
      }

      SetBreadcrumb(ManagementTitle(operation));
      return View(
         "Challenge",
         new TwoFactorManagementChallengeModel { Operation = operation, UseRecoveryCode = recovery });
   }

   /// <summary>
   /// Step-up verification with a TOTP or recovery code, then execution of the requested operation.
   /// </summary>
   private async Task<IActionResult> RunManagementChallengeAsync(
      TwoFactorManagementChallengeModel input, TwoFactorManagementOperation expectedOperation) {
      ArgumentNullException.ThrowIfNull(input);
      var user = await CurrentUserAsync().ConfigureAwait(false);
      if (user is null) return Challenge();

      // The operation comes from the action that was called, overwriting whatever the form posted,
      // so the posted model cannot switch which operation runs.
      input.Operation = expectedOperation;
      SetBreadcrumb(ManagementTitle(expectedOperation));
      if (!ModelState.IsValid) {
         input.Code = string.Empty;
         return View("Challenge", input);
      }

      // Verifies the submitted code as either a TOTP code or a recovery code, depending on the
      // flag the user chose; only Accepted lets the operation proceed.
      var verification = await twoFactor.VerifyForStepUpAsync(
            user, input.Code, input.UseRecoveryCode, HttpContext.RequestAborted)
         .ConfigureAwait(false);
      if (verification != TotpVerificationResult.Accepted) {
         // Lockout, missing factor and unreadable secret get their own messages; any other
         // rejection shows the generic wrong-code text.
         ModelState.AddModelError(string.Empty, VerificationError(verification));
         input.Code = string.Empty;
         return View("Challenge", input);
      }

      switch (expectedOperation) {
         case TwoFactorManagementOperation.RegenerateRecoveryCodes: {
            var generated = await twoFactor.RegenerateRecoveryCodesAsync(user, HttpContext.RequestAborted)
               .ConfigureAwait(false);
            // A failed regeneration re-renders the challenge, so the user must supply a new code
            // before trying again.
            if (!generated.Succeeded) {
               ModelState.AddModelError(string.Empty, "صدور کدهای بازیابی انجام نشد؛ ممکن است تنظیم امنیتی حساب هم\u200Cزمان تغییر کرده باشد.");
               input.Code = string.Empty;
               return View("Challenge", input);
            }

            await activityLogger.LogAsync("user.two_factor.recovery_codes_regenerated", "User", user.Id.ToString())
               .ConfigureAwait(false);
            SetBreadcrumb("کدهای بازیابی تازه");
            return View("RecoveryCodes", BuildRecoveryCodesModel(user, generated.RecoveryCodes!));
         }

         case TwoFactorManagementOperation.ReplaceAuthenticator:
            // Replacement starts a new pending enrollment and continues at Setup, where the
            // enabled status skips the recent-login check this step-up has already covered.
            await twoFactor.BeginEnrollmentAsync(user, HttpContext.RequestAborted).ConfigureAwait(false);
            await activityLogger.LogAsync("user.two_factor.replacement_started", "User", user.Id.ToString())
               .ConfigureAwait(false);
            return RedirectToAction(nameof(Setup));

         case TwoFactorManagementOperation.Disable: {
            var disabled = await twoFactor.DisableAsync(user, HttpContext.RequestAborted).ConfigureAwait(false);
            if (!disabled) {
               ModelState.AddModelError(string.Empty, "غیرفعال\u200Cکردن ورود دومرحله\u200Cای انجام نشد. دوباره تلاش کنید.");
               input.Code = string.Empty;
               return View("Challenge", input);
            }

            // The session is reissued, as persistent as it was, once the factor has been removed.
            await signInCoordinator.ReissueCurrentSessionAsync(user, multiFactor: false).ConfigureAwait(false);
            await activityLogger.LogAsync("user.two_factor.disabled", "User", user.Id.ToString()).ConfigureAwait(false);
            TempData["Success"] = "ورود دومرحله\u200Cای غیرفعال شد و همهٔ کدهای بازیابی آن باطل شدند.";
            return RedirectToAction(nameof(Index));
         }

         default:
            // Reached only for an operation not handled above; the actions in this controller pass
            // only the three handled values.
            return BadRequest();
      }
   }

   private async Task<ProfileSecurityModel> BuildSecurityModelAsync(AppUser user) {
      // Combines the site policy with the user's factor status, including pending-enrollment
      // expiry, unused recovery-code count and lockout time, into the overview model.
      var policy = await settings.GetAsync<TwoFactorSettings>(HttpContext.RequestAborted).ConfigureAwait(false);
      var status = await twoFactor.GetStatusAsync(user.Id, HttpContext.RequestAborted).ConfigureAwait(false);
      return new ProfileSecurityModel {
         Policy = policy.Policy,
         IsEnabled = status.IsEnabled,
         EnabledOnUtc = status.EnabledOnUtc,
         HasPendingEnrollment = status.HasPendingEnrollment,
         PendingExpiresOnUtc = status.PendingExpiresOnUtc,
         UnusedRecoveryCodes = status.UnusedRecoveryCodes,
         LockedUntilUtc = status.LockedUntilUtc
      };
   }

   /// <summary>
   /// The Base32 secret goes to the view for manual entry next to the QR image; all action URLs
   /// pass through MyUrl so they keep the current culture prefix.
   /// </summary>
   private TotpSetupModel BuildSetupModel(TotpEnrollment enrollment, bool isForced, bool isReplacement) => new() {
      SecretBase32 = enrollment.SecretBase32,
      QrCodeUrl = MyUrl("/my/profile/security/totp/qr"),
      ExpiresOnUtc = enrollment.ExpiresOnUtc,
      ConfirmAction = MyUrl("/my/profile/security/totp/confirm"),
      CancelAction = MyUrl("/my/profile/security/totp/cancel"),
      IsForced = isForced,
      IsReplacement = isReplacement
   };

   private TwoFactorRecoveryCodesModel BuildRecoveryCodesModel(
      AppUser user, IReadOnlyList<string> codes) => new() {
      Codes = codes,
      AccountLabel = user.UserName ?? user.Email ?? user.Id.ToString(),
      ContinueUrl = MyUrl("/my/profile/security")
   };

   /// <summary>
   /// UserManager reads the user id from the principal's claims and loads that user, returning null
   /// when it cannot find one.
   /// </summary>
   private Task<AppUser?> CurrentUserAsync() => userManager.GetUserAsync(User);

   private async Task<IActionResult> RedirectForFreshPrimaryAsync() {
      // Signing out first means the login page starts a new primary authentication instead of
      // reusing the old cookie, and the return URL brings the user back to the security page.
      await HttpContext.SignOutAsync(IdentityConstants.ApplicationScheme).ConfigureAwait(false);
      return RedirectToAction(
         "Login",
         "Account",
         new { area = "Admin", returnUrl = MyUrl("/my/profile/security") });
   }

   private void SetBreadcrumb(string page) {
      // Builds a three-level trail; the first two labels are translation keys with inline fallback
      // text, and the last is the page title passed in.
      ViewData["Zenvavel.Breadcrumb"] = new[] {
         new BreadcrumbItem(translator["panel.my.title", "پنل کاربری"], MyUrl("/my")),
         new BreadcrumbItem(translator["panel.menu.my.profile", "پروفایل من"], MyUrl("/my/profile")),
         new BreadcrumbItem(page)
      };
   }

   private string MyUrl(string path) =>
      Url.Content("~" + ContentCulturePaths.ToCurrentCulture(path, HttpContext));

   /// <summary>
   /// Generates the setup image as PNG bytes for the current response only.
   /// </summary>
   private static byte[] BuildQrCode(string enrollmentUri) {
      using var generator = new QRCodeGenerator();
      // Error correction level M is used, and each QR module is drawn as 8 by 8 pixels with the
      // quiet border kept so scanners can locate the code.
      using var data = generator.CreateQrCode(enrollmentUri, QRCodeGenerator.ECCLevel.M);
      using var code = new PngByteQRCode(data);
      return code.GetGraphic(pixelsPerModule: 8, drawQuietZones: true);
   }

   /// <summary>
   /// Maps each confirmation failure to a user message; any value not listed falls back to a
   /// generic retry message.
   /// </summary>
   private static string ConfirmationError(TotpConfirmationFailure failure) => failure switch {
      TotpConfirmationFailure.NotStarted => "راه\u200Cاندازی آغاز نشده است. دوباره شروع کنید.",
      TotpConfirmationFailure.Expired => "زمان راه\u200Cاندازی تمام شده است. یک کد QR تازه بسازید.",
      TotpConfirmationFailure.InvalidCode => "کد برنامهٔ احراز هویت درست نیست یا منقضی شده است.",
      TotpConfirmationFailure.Locked => "به\u200Cدلیل تلاش\u200Cهای ناموفق، تأیید دومرحله\u200Cای ۱۵ دقیقه قفل شده است.",
      TotpConfirmationFailure.Conflict => "این تنظیم هم\u200Cزمان در جای دیگری تغییر کرد. دوباره تلاش کنید.",
      _ => "تأیید برنامهٔ احراز هویت انجام نشد. دوباره تلاش کنید."
   };

   private static string VerificationError(TotpVerificationResult result) => result switch {
      TotpVerificationResult.Locked => "به\u200Cدلیل تلاش\u200Cهای ناموفق، تأیید دومرحله\u200Cای ۱۵ دقیقه قفل شده است.",
      TotpVerificationResult.NotEnabled => "ورود دومرحله\u200Cای برای این حساب فعال نیست.",
      TotpVerificationResult.SecretUnavailable => "کلید این حساب قابل خواندن نیست؛ با مدیر سایت تماس بگیرید.",
      _ => "کد واردشده درست نیست یا قبلاً استفاده شده است."
   };

   /// <summary>
   /// Supplies the breadcrumb title for a management operation, with a general fallback for unknown
   /// values.
   /// </summary>
   private static string ManagementTitle(TwoFactorManagementOperation operation) => operation switch {
      TwoFactorManagementOperation.RegenerateRecoveryCodes => "صدور کدهای بازیابی تازه",
      TwoFactorManagementOperation.ReplaceAuthenticator => "تعویض برنامه یا دستگاه",
      TwoFactorManagementOperation.Disable => "غیرفعال\u200Cکردن ورود دومرحله\u200Cای",
      _ => "امنیت حساب"
   };
}
