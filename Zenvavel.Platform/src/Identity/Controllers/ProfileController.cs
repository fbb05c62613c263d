/*
 * Serves a signed-in member's own profile area: viewing and saving profile fields, verifying email
 * and mobile contacts, setting a password, and linking or unlinking external login providers.
 * Every action first resolves the current user through the identity user manager and answers with
 * a challenge when none is found. Most outcomes are stored in TempData followed by a redirect to
 * the profile index, which shows them after the reload. Only profile-save failures and wrong
 * mobile codes re-render a view directly. Mobile verification runs from a send action to a code
 * form keyed by a confirmation id. Password and login-link changes end by reissuing the sign-in
 * cookie.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security.Registration;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Localization;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Models;
using Zenvavel.Platform.Features.Identity.Services;

using Microsoft.AspNetCore.RateLimiting;

namespace Zenvavel.Platform.Features.Identity.Controllers;

/// <summary>
/// پنل کاربری عضو دارای <c>my.profile.manage</c>.
/// </summary>
[Area("My")]
[Route("my/profile")]
[Route("{culture:contentCulture}/my/profile")]
[RequirePermission("my.profile.manage")]
[Guide("my.profile", Audience = Framework.Core.Guides.GuideAudience.Member)]
public sealed class ProfileController(
    UserManager<AppUser> userManager,
    SignInManager<AppUser> signInManager,
    MemberProfileService profiles,
    RegistrationConfirmationService confirmations,
    ExternalAuthenticationService externalAuth,
    ITranslator translator) : Controller
{
    /// <summary>
    /// These fields are initialised from the primary constructor parameters of the same names, so
    /// member bodies read the fields, which shadow the parameters.
    /// </summary>
    private readonly UserManager<AppUser> userManager = userManager;
    private readonly SignInManager<AppUser> signInManager = signInManager;
    private readonly MemberProfileService profiles = profiles;
    private readonly RegistrationConfirmationService confirmations = confirmations;
    private readonly ExternalAuthenticationService externalAuth = externalAuth;
    private readonly ITranslator translator = translator;

    /// <summary>
    /// Issues an email-change confirmation and, because a success message is passed, returns to the
    /// profile index instead of opening a code form.
    /// </summary>
    [HttpPost("verify-email")]
    [EnableRateLimiting("zenvavel-registration-confirmation")]
    public Task<IActionResult> VerifyEmail()
        => SendVerificationAsync(ConfirmationPurpose.EmailChange, "پیوند تأیید به ایمیل شما فرستاده شد. پوشه هرزنامه را هم بررسی کنید.");

    /// <summary>
    /// Passing no success message makes the shared helper redirect to the mobile code form for the
    /// newly issued confirmation.
    /// </summary>
    [HttpPost("verify-mobile")]
    [EnableRateLimiting("zenvavel-registration-confirmation")]
    public Task<IActionResult> VerifyMobile()
        => SendVerificationAsync(ConfirmationPurpose.SmsChange, null);

    [HttpGet("confirm-mobile")]
    public async Task<IActionResult> ConfirmMobile(Guid confirmationId)
    {
        var user = await CurrentUserAsync();
        if (user is null)
            return Challenge();

        SetBreadcrumb("تأیید شماره موبایل");

        // Only a confirmation that is still active for the SMS-change purpose yields a state. An
        // unknown, expired or differently purposed id all lead to the expiry message below.
        var state = await confirmations.FindActiveAsync(
            confirmationId, ConfirmationPurpose.SmsChange, HttpContext.RequestAborted);
        if (state is null)
        {
            TempData["Error"] = "مهلت این کد تمام شده است. دوباره درخواست دهید.";
            return RedirectToAction(nameof(Index));
        }

        // The view needs the masked number, the expected code length and both countdowns. These
        // are read fresh from the confirmation state and the profile service, never from the query
        // string.
        var model = new ConfirmMobileInput
        {
            ConfirmationId = confirmationId,
            MaskedDestination = state.MaskedDestination,
            CodeLength = await profiles.GetCodeLengthAsync(HttpContext.RequestAborted),
            SecondsUntilExpiry = state.SecondsUntilExpiry,
            SecondsUntilResend = state.SecondsUntilResend
        };
        return View(model);
    }

    [HttpPost("confirm-mobile")]
    [EnableRateLimiting("zenvavel-registration-confirmation")]
    public async Task<IActionResult> ConfirmMobile(ConfirmMobileInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var user = await CurrentUserAsync();
        if (user is null)
            return Challenge();

        SetBreadcrumb("تأیید شماره موبایل");

        // «کد واردشده درست نیست» را با «مهلت تمام شده» نباید مخلوط کرد.
        var confirmed = await confirmations.ConfirmByCodeAsync(
            input.ConfirmationId, input.Code,
            ConfirmationPurpose.SmsChange, HttpContext.RequestAborted);

        // A successful confirmation counts only when it belongs to the signed-in user. A success
        // whose user id differs falls through to the error path below.
        if (confirmed.IsSuccess && confirmed.Value.UserId == user.Id)
        {
            TempData["Success"] = "شماره موبایل شما تأیید شد.";
            return RedirectToAction(nameof(Index));
        }

        // The state is looked up again after the attempt so that an expiry, including one reached
        // during this attempt, is reported as expiry rather than as a wrong code.
        var state = await confirmations.FindActiveAsync(
            input.ConfirmationId, ConfirmationPurpose.SmsChange, HttpContext.RequestAborted);
        if (state is null)
        {
            TempData["Error"] = "مهلت این کد تمام شده است. دوباره درخواست دهید.";
            return RedirectToAction(nameof(Index));
        }

        // The service's own error message is shown when the call failed. The generic wrong-code
        // text covers the case where it succeeded for a different user.
        ModelState.AddModelError(string.Empty, confirmed.IsFailure
            ? confirmed.Error.Message
            : "کد واردشده درست نیست.");
        // Display-only fields are not posted back by the form, so they are refilled from the
        // current state before the same input is re-rendered.
        input.MaskedDestination = state.MaskedDestination;
        input.CodeLength = await profiles.GetCodeLengthAsync(HttpContext.RequestAborted);
        input.SecondsUntilExpiry = state.SecondsUntilExpiry;
        input.SecondsUntilResend = state.SecondsUntilResend;
        return View(input);
    }

    private async Task<IActionResult> SendVerificationAsync(ConfirmationPurpose purpose, string? successMessage)
    {
        var user = await CurrentUserAsync();
        if (user is null)
            return Challenge();

        // The URL builder is handed over as a delegate, so the service decides when to create a
        // link from its token. The client IP is passed as text, or null when the connection has no
        // remote address.
        var issued = await confirmations.IssueContactVerificationAsync(
            user, purpose, BuildConfirmationUrl,
            HttpContext.Connection.RemoteIpAddress?.ToString(), HttpContext.RequestAborted);

        // Any issuing failure, whether email or mobile, returns to the index with the service's
        // message.
        if (issued.IsFailure)
        {
            TempData["Error"] = issued.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        if (successMessage is not null)
        {
            TempData["Success"] = successMessage;
            return RedirectToAction(nameof(Index));
        }

        // The confirmation id travels in the query string and binds to the GET form's
        // confirmationId parameter.
        return RedirectToAction(nameof(ConfirmMobile), new { confirmationId = issued.Value.ConfirmationId });
    }

    /// <summary>
    /// Builds an absolute link using the request scheme. For example, "AccountController" with
    /// "Controller" removed gives the controller name "Account". The link targets
    /// ConfirmRegistration in the Admin area with the token as a route value. A null from
    /// Url.Action becomes an empty string.
    /// </summary>
    private string BuildConfirmationUrl(string token)
        => Url.Action(nameof(AccountController.ConfirmRegistration),
           nameof(AccountController).Replace(nameof(Controller), ""), new { Area = "Admin", token },
           Request.Scheme) ?? string.Empty;

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        var user = await CurrentUserAsync();
        if (user is null)
            return Challenge();

        SetBreadcrumb();
        // Any null returned here is passed to the view unchanged.
        var model = await profiles.GetAsync(user, HttpContext.RequestAborted);
        return View(model);
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(MemberProfileModel input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var user = await CurrentUserAsync();
        if (user is null)
            return Challenge();

        SetBreadcrumb();
        // Invalid input re-renders the view with the member's typed values. Rehydrate restores the
        // computed fields that the form does not post back.
        if (!ModelState.IsValid)
        {
            var reloaded1 = await Rehydrate(user, input);
            return View(reloaded1);
        }

        var result = await profiles.SaveAsync(user, input, HttpContext.RequestAborted);
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);
            var reloaded2 = await Rehydrate(user, input);
            return View(reloaded2);
        }

        TempData["Success"] = "پروفایل شما ذخیره شد.";
        // Redirecting after a successful save keeps a browser refresh from posting the form again.
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("set-password")]
    [EnableRateLimiting("zenvavel-login")]
    public async Task<IActionResult> SetPassword(SetPasswordInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var user = await CurrentUserAsync();
        if (user is null)
            return Challenge();

        // The password form is part of the index page, so a validation failure becomes a TempData
        // message and a redirect rather than a separate view.
        if (!ModelState.IsValid)
        {
            TempData["Error"] = "گذرواژه واردشده معتبر نیست. حداقل ۸ نویسه با حرف بزرگ، حرف کوچک، رقم و نماد.";
            return RedirectToAction(nameof(Index));
        }

        var result = await profiles.SetPasswordAsync(user, input.Password, HttpContext.RequestAborted);
        if (result.IsFailure)
        {
            TempData["Error"] = result.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        // گذرواژه SecurityStamp را عوض می‌کند و این کاربر همین حالا وارد است؛
        // بازجذب شناسهٔ جلسه جلسهٔ او را نمی‌اندازد و دیگر جلسه‌ها قطع می‌شوند.
        await signInManager.RefreshSignInAsync(user);

        TempData["Success"] = "گذرواژه تعیین شد. از این پس می‌توانید با گذرواژه هم وارد شوید.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("connect")]
    [EnableRateLimiting("zenvavel-login")]
    public async Task<IActionResult> Connect(string provider)
    {
        var user = await CurrentUserAsync();
        if (user is null)
            return Challenge();

        // The provider name comes from the form and is checked before any challenge is started, so
        // an inactive provider never reaches the external sign-in.
        if (!await externalAuth.IsUsableAsync(provider, HttpContext.RequestAborted))
        {
            TempData["Error"] = "این روش ورود در حال حاضر فعال نیست.";
            return RedirectToAction(nameof(Index));
        }

        // This returns a relative callback URL to ConnectCallback on the same controller.
        var callback = Url.Action(nameof(ConnectCallback));
        // Supplying the current user id ties the external round trip to this user. The callback's
        // GetExternalLoginInfoAsync call must pass the same id or it receives null.
        var properties = signInManager.ConfigureExternalAuthenticationProperties(provider, callback, userManager.GetUserId(User));
        return Challenge(properties, provider);
    }

    [HttpGet("connect-callback")]
    public async Task<IActionResult> ConnectCallback(string? remoteError = null)
    {
        var user = await CurrentUserAsync();
        if (user is null)
            return Challenge();

        if (!string.IsNullOrWhiteSpace(remoteError))
        {
            TempData["Error"] = "اتصال حساب تکمیل نشد. دوباره تلاش کنید.";
            return RedirectToAction(nameof(Index));
        }

        // Passing the user id as the expected value checks it against the id stored by Connect. A
        // mismatch, or a missing external cookie, gives null.
        var info = await signInManager.GetExternalLoginInfoAsync(user.Id.ToString());
        if (info is null)
        {
            TempData["Error"] = "اطلاعات اتصال دریافت نشد. دوباره تلاش کنید.";
            return RedirectToAction(nameof(Index));
        }

        var result = await userManager.AddLoginAsync(user, info);
        // Every AddLoginAsync failure is reported with the already-linked-to-another-user message,
        // whatever the actual identity error was.
        if (!result.Succeeded)
        {
            TempData["Error"] = "این حساب قبلاً به یک کاربر دیگر متصل شده است.";
            return RedirectToAction(nameof(Index));
        }

        // چیدمان قفل‌های ورود ثبت شد؛ نشان تأیید هویت را با آن هم‌ارز نگه دارید.
        await signInManager.RefreshSignInAsync(user);

        TempData["Success"] = "حساب با موفقیت متصل شد.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("disconnect")]
    public async Task<IActionResult> Disconnect(string scheme, string providerKey)
    {
        var user = await CurrentUserAsync();
        if (user is null)
            return Challenge();

        // The profile service decides whether this scheme and key may be removed. Its failure
        // message is shown unchanged.
        var result = await profiles.RemoveLoginAsync(user, scheme, providerKey, HttpContext.RequestAborted);
        if (result.IsFailure)
        {
            TempData["Error"] = result.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        // The cookie is reissued after removal so that it reflects the user's updated login state.
        await signInManager.RefreshSignInAsync(user);
        TempData["Success"] = "اتصال حساب برداشته شد.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Resolves the user from the claims principal's id. The result is null when the principal has
    /// no id or the user no longer exists.
    /// </summary>
    private async Task<AppUser?> CurrentUserAsync()
        => await userManager.GetUserAsync(User);

    /// <summary>
    /// پس از خطای اعتبارسنجی مدل بازگردانده شده ممکن است پر شده نباشد (بسته به try/save flow)؛
    /// از داده‌های تازهٔ خواندن برای تغذیهٔ ViewModel برگشتی استفاده می‌کنیم تا فیلدهای محاسبه‌شده
    /// (درصد تکمیل، فهرست کارت‌ها…) از نو به ویو برسند و ورودی کاربر هم حفظ شود.
    /// </summary>
    private async Task<MemberProfileModel> Rehydrate(AppUser user, MemberProfileModel input)
    {
        // If no snapshot can be read, the posted model is returned as is, without the computed
        // fields.
        var snapshot = await profiles.GetAsync(user, HttpContext.RequestAborted);
        if (snapshot is null)
            return input;

        // Editable values come from the member's input so their typing survives. Everything
        // derived or read-only comes from the fresh snapshot.
        return new MemberProfileModel
        {
            FirstName = input.FirstName,
            LastName = input.LastName,
            DisplayName = input.DisplayName,
            MobileNumber = input.MobileNumber,
            Email = input.Email,
            NationalCode = input.NationalCode,
            AvatarMediaId = input.AvatarMediaId,
            UserName = snapshot.UserName,
            RegistrationSource = snapshot.RegistrationSource,
            CreatedOnUtc = snapshot.CreatedOnUtc,
            ProfileCompletedOnUtc = snapshot.ProfileCompletedOnUtc,
            EmailConfirmed = snapshot.EmailConfirmed,
            PhoneNumberConfirmed = snapshot.PhoneNumberConfirmed,
            HasPassword = snapshot.HasPassword,
            AvatarUrl = snapshot.AvatarUrl,
            ConnectedAccounts = snapshot.ConnectedAccounts,
            AvailableConnections = snapshot.AvailableConnections,
            CompletionPercent = snapshot.CompletionPercent,
            MissingFields = snapshot.MissingFields
        };
    }

    /// <summary>
    /// With no leaf the trail has two crumbs and the profile crumb is the unlinked current page.
    /// With a leaf the profile crumb gets a link and the leaf is the unlinked third crumb.
    /// </summary>
    private void SetBreadcrumb(string? leaf = null)
    {
        // Both paths are adapted to the request's content culture, so culture-prefixed routes keep
        // their prefix in the trail.
        var dashboardCrumb = ContentCulturePaths.ToCurrentCulture("/my", HttpContext);
        var profileCrumb = ContentCulturePaths.ToCurrentCulture("/my/profile", HttpContext);
        // Each translation key carries a fallback label used when no translation is found.
        var myAccount = translator["panel.my.title", "پنل کاربری"];
        var profileLabel = translator["panel.menu.my.profile", "پروفایل من"];

        ViewData["Zenvavel.Breadcrumb"] = leaf is null
            ? new BreadcrumbItem[] { new BreadcrumbItem(myAccount, dashboardCrumb), new BreadcrumbItem(profileLabel, null) }
            : new BreadcrumbItem[] { new BreadcrumbItem(myAccount, dashboardCrumb), new BreadcrumbItem(profileLabel, profileCrumb), new BreadcrumbItem(leaf, null) };
    }
}
