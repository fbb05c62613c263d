/*
 * Runs the account pages of the admin area: password, external-provider and one-time-code sign-in,
 * self-registration with its confirmation steps, password reset, logout and the access-denied
 * page. Each sign-in path proves identity its own way, then picks a destination with
 * SignInDestinationAsync. It then hands the user to the two-factor coordinator and lets
 * CompletePrimarySignInAsync turn the coordinator's outcome into a redirect. Registration either
 * runs a configured workflow through WorkflowRunHost or falls back to the classic form. Held
 * registrations are resumed on the pending page, keyed by their confirmation id. Most actions call
 * SetPanelViewData first, so every rendered page knows whether it is framed as the member panel or
 * the admin panel.
 */
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Platform.Features.Identity.Models;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Security.ExternalAuth;
using Zenvavel.Framework.Core.Security.Registration;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Web.Localization;
using Zenvavel.Framework.Web.Panels;
using Zenvavel.Framework.Web.Workflows;
using Zenvavel.Platform.Features.Identity.Security;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Controllers;

/// <summary>
/// Every action is routed under admin/account in the Admin area, so links built with Url.Action
/// elsewhere must pass area = "Admin" to reach these routes.
/// </summary>
[Area("Admin")]
[Route("admin/account")]
public sealed class AccountController : Controller
{
    /// <summary>
    /// Used to check passwords, build external-login properties, read external login info, test
    /// CanSignInAsync and sign out; the authentication cookie for a successful sign-in is issued
    /// through _twoFactorSignIns instead.
    /// </summary>
    private readonly SignInManager<AppUser> _signInManager;
    private readonly UserManager<AppUser> _userManager;
    private readonly IActivityLogger _activityLogger;
    private readonly IEmailSender _emailSender;
    private readonly IAdminBrandingProvider _brandingProvider;
    private readonly ExternalAuthenticationService _externalAuth;
    private readonly MemberRoleService _memberRoles;
    /// <summary>
    /// One-time-code challenges are always requested, found and verified here with the purpose
    /// "login", so a challenge created for another purpose does not match these lookups.
    /// </summary>
    private readonly IOneTimeCodeService _oneTimeCodes;
    private readonly SelfRegistrationService _selfRegistration;
    private readonly RegistrationConfirmationService _registrationConfirmations;
    private readonly IRegistrationConfirmationChannelCatalog _confirmationChannels;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Each primary sign-in path ends in SignInAfterPrimaryAsync, which decides whether the user is
    /// signed in now or must pass or enroll a second step first.
    /// </summary>
    private readonly ITwoFactorSignInCoordinator _twoFactorSignIns;
    /// <summary>
    /// Written only from the SignedIn branch of CompletePrimarySignInAsync, after the second-step
    /// decision is made.
    /// </summary>
    private readonly ILoginSuccessRecorder _loginSuccesses;
    private readonly IPermissionChecker _permissionChecker;
    /// <summary>
    /// Maps application paths to panels and decides which panel a user's permissions let them
    /// enter; SignInDestinationAsync and AccessDenied depend on it.
    /// </summary>
    private readonly IPanelAccessResolver _panelAccess;
    private readonly ICultureContext _cultures;

    /// <summary>
    /// Public so the views can read the same ViewData keys that SetRequiredContactAsync and
    /// SetAlternativeSignInsAsync fill.
    /// </summary>
    public const string EmailRequiredViewDataKey = "RegistrationEmailRequired";
    public const string ExternalProvidersViewDataKey = "ExternalLoginProviders";
    public const string OtpSignInViewDataKey = "OtpSignInEnabled";

    public AccountController(
        SignInManager<AppUser> signInManager,
        UserManager<AppUser> userManager,
        IActivityLogger activityLogger,
        IEmailSender emailSender,
        IAdminBrandingProvider brandingProvider,
        ExternalAuthenticationService externalAuth,
        MemberRoleService memberRoles,
        IOneTimeCodeService oneTimeCodes,
        SelfRegistrationService selfRegistration,
        RegistrationConfirmationService registrationConfirmations,
        IRegistrationConfirmationChannelCatalog confirmationChannels,
        ISettingsService settings,
        ITwoFactorSignInCoordinator twoFactorSignIns,
        ILoginSuccessRecorder loginSuccesses,
        IPermissionChecker permissionChecker,
        IPanelAccessResolver panelAccess,
        ICultureContext cultures)
    {
        _signInManager = signInManager;
        _userManager = userManager;
        _activityLogger = activityLogger;
        _emailSender = emailSender;
        _brandingProvider = brandingProvider;
        _externalAuth = externalAuth;
        _memberRoles = memberRoles;
        _oneTimeCodes = oneTimeCodes;
        _selfRegistration = selfRegistration;
        _registrationConfirmations = registrationConfirmations;
        _confirmationChannels = confirmationChannels;
        _settings = settings;
        _twoFactorSignIns = twoFactorSignIns;
        _loginSuccesses = loginSuccesses;
        _permissionChecker = permissionChecker;
        _panelAccess = panelAccess;
        _cultures = cultures;
    }

    /// <summary>
    /// Shows the password form, or sends an already signed-in user straight to a destination their
    /// permissions allow instead of showing it again.
    /// </summary>
    [HttpGet("login")]
    [AllowAnonymous]
    public async Task<IActionResult> Login(string? returnUrl = null)
    {
        SetPanelViewData(returnUrl);
        // An existing session skips the form; CurrentUserDestinationAsync still filters returnUrl
        // through the panel permission check.
        if (User.Identity?.IsAuthenticated == true)
        {
            var destination = await CurrentUserDestinationAsync(returnUrl);
            return LocalRedirect(destination);
        }

        // Fills the external-provider list and the OTP switch the login view needs; every path
        // that re-renders Login repeats this call.
        await SetAlternativeSignInsAsync();
        return View(new LoginInput { ReturnUrl = returnUrl });
    }

    [HttpPost("login")]
    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("zenvavel-login")]
    public async Task<IActionResult> Login(LoginInput input)
    {
        // Model binding normally supplies an instance; the guard turns a missing one into an
        // immediate exception rather than a null dereference below.
        ArgumentNullException.ThrowIfNull(input);

        SetPanelViewData(input.ReturnUrl);
        // Invalid input re-renders the form without touching the user store, so no failure is
        // logged and no lockout counter moves.
        if (!ModelState.IsValid)
        {
            await SetAlternativeSignInsAsync();
            return View(input);
        }

        var user = await FindUserAsync(input.UserName);

        // An unknown and an inactive account get the same message as a wrong password, and the log
        // records the typed name because there is no user id to record.
        if (user is null || !user.IsActive)
        {
            await _activityLogger.LogAsync("user.login.failed", "User", null, $"username={input.UserName}");
            ModelState.AddModelError(string.Empty, "نام کاربری، موبایل، ایمیل یا گذرواژه نادرست است.");
            await SetAlternativeSignInsAsync();
            return View(input);
        }

        // The final true enables lockout on failure, so each wrong password counts toward the
        // lockout threshold; this call only checks the credentials and does not issue a cookie.
        var result = await _signInManager.CheckPasswordSignInAsync(
            user,
            input.Password,
            true);

        if (result.Succeeded)
        {
            // The destination is resolved before the coordinator runs, so a user sent on to the
            // second-step page already carries a URL their panel permissions allow.
            var returnUrl = await SignInDestinationAsync(user, input.ReturnUrl);
            var outcome = await _twoFactorSignIns.SignInAfterPrimaryAsync(
                user,
                input.RememberMe,
                "admin-cookie",
                returnUrl,
                cancellationToken: HttpContext.RequestAborted);

            return await CompletePrimarySignInAsync(
                outcome,
                user,
                "admin-cookie",
                input.RememberMe,
                returnUrl);
        }

        // A correct password cannot sign in until confirmation ends. Resume that
        // registration's own proof instead of sending every credential user through
        // it.
        if (result.IsNotAllowed && user.RegistrationConfirmedOnUtc is null
            && await _userManager.CheckPasswordAsync(user, input.Password))
        {
            // IsNotAllowed comes back from CheckPasswordSignInAsync before the password is
            // examined, which is why the password is verified separately in the condition above
            // before any confirmation is resent.
            return await ResumeHeldRegistrationAsync(user, input.ReturnUrl);
        }

        // Locked-out and wrong-password attempts are logged with the user's id under different
        // event names, and only the lockout case tells the user the account is locked.
        var eventName = result.IsLockedOut ? "user.login.lockedout" : "user.login.failed";
        await _activityLogger.LogAsync(eventName, "User", user.Id.ToString());
        var message = result.IsLockedOut
            ? "حساب کاربری به دلیل تلاش‌های ناموفق موقتاً قفل شده است."
            : "نام کاربری، موبایل، ایمیل یا گذرواژه نادرست است.";
        ModelState.AddModelError(string.Empty, message);
        await SetAlternativeSignInsAsync();
        return View(input);
    }

    /// <summary>
    /// Starts an OAuth round trip to the named provider; the callback below finishes it.
    /// </summary>
    [HttpPost("external-login")]
    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("zenvavel-login")]
    public async Task<IActionResult> ExternalLogin(string provider, string? returnUrl = null)
    {
        // Re-check the global switch and credentials now. A provider removed after
        // the page was rendered must not still start an outbound OAuth challenge.
        if (!await _externalAuth.IsUsableAsync(provider, HttpContext.RequestAborted))
        {
            return await ExternalLoginErrorAsync("این روش ورود هنوز برای این سایت پیکربندی نشده است.", returnUrl);
        }

        // The callback URL carries returnUrl unvalidated; it is filtered later by
        // RequestedLocalUrl and SignInDestinationAsync in the callback.
        var callback = Url.Action(
            nameof(ExternalLoginCallback),
            new { returnUrl })!;
        // The properties record the provider and the callback as the redirect target, which
        // GetExternalLoginInfoAsync relies on when the provider returns.
        var properties = _signInManager.ConfigureExternalAuthenticationProperties(
            provider,
            callback);

        // The provider's handler answers with a redirect to the provider instead of rendering a
        // page.
        return Challenge(properties, provider);
    }

    [HttpGet("external-login-callback")]
    [AllowAnonymous]
    public async Task<IActionResult> ExternalLoginCallback(
        string? returnUrl = null,
        string? remoteError = null)
    {
        // Called first so every error view rendered below is framed for the panel that returnUrl
        // points into.
        SetPanelViewData(returnUrl);
        if (!string.IsNullOrWhiteSpace(remoteError))
        {
            // The provider's error detail is not forwarded to the local user.
            return await ExternalLoginErrorAsync("ورود تکمیل نشد. دوباره تلاش کنید.", returnUrl);
        }

        // Reads the temporary external-scheme identity written by the provider round trip; null
        // means it is missing or could not be read.
        var info = await _signInManager.GetExternalLoginInfoAsync();
        // The external cookie is cleared before info is checked, so it is discarded on every path
        // below, failures included.
        await HttpContext.SignOutAsync(IdentityConstants.ExternalScheme);
        if (info is null)
        {
            return await ExternalLoginErrorAsync("اطلاعات ورود دریافت نشد. دوباره تلاش کنید.", returnUrl);
        }

        // The service decides whether this login matched an existing account, linked one, or
        // registered a new one, and returns the user it settled on.
        var outcome = await _externalAuth.SignInAsync(
            info,
            HttpContext.RequestAborted);
        if (!outcome.Succeeded)
        {
            return await ExternalLoginErrorAsync(
                outcome.ErrorMessage ?? "ورود تکمیل نشد. دوباره تلاش کنید.",
                returnUrl);
        }

        // TempData survives the redirect that follows, so the message appears on the destination
        // page.
        if (outcome.Outcome is ExternalSignInOutcome.Registered)
        {
            TempData["Success"] = "خوش آمدید! حساب شما ساخته شد. برای تکمیل پروفایل، اطلاعات خود را وارد کنید.";
        }
        else if (outcome.Outcome is ExternalSignInOutcome.Linked)
        {
            TempData["Success"] = "حساب شما با موفقیت متصل شد.";
        }

        // A non-local returnUrl becomes null here, before it is compared with the computed
        // destination.
        var requestedReturnUrl = RequestedLocalUrl(returnUrl);
        // A brand-new external account opens the member profile unless its
        // requested destination was kept.
        var destination = await SignInDestinationAsync(outcome.User, requestedReturnUrl);
        // When SignInDestinationAsync replaced the requested URL, a new account goes to its
        // profile instead; for example, returnUrl "/admin/x" that the new member cannot enter
        // yields a different destination, so "/my/profile" is used.
        if (outcome.Outcome is ExternalSignInOutcome.Registered
            && !string.Equals(destination, requestedReturnUrl, StringComparison.Ordinal))
        {
            destination = Url.CulturePath("/my/profile");
        }
        // The channel label names the provider, so recorded logins distinguish one external
        // provider from another.
        var providerChannel = LoginChannels.External(info.LoginProvider);
        // External sign-ins always ask for a persistent cookie, and the provider name is passed
        // along for the coordinator's use.
        var outcomeState = await _twoFactorSignIns.SignInAfterPrimaryAsync(
            outcome.User,
            true,
            providerChannel,
            destination,
            info.LoginProvider,
            HttpContext.RequestAborted);

        // The same rememberMe value and channel go to the success record as to the coordinator.
        return await CompletePrimarySignInAsync(
            outcomeState,
            outcome.User,
            providerChannel,
            true,
            destination);
    }

    /// <summary>
    /// Shows the registration page, either as a workflow step or as the classic form.
    /// </summary>
    [HttpGet("register")]
    [AllowAnonymous]
    [EnableRateLimiting("zenvavel-workflow-run")]
    public async Task<IActionResult> Register(string? returnUrl = null)
    {
        // A signed-in user is redirected instead of being offered a second account.
        if (User.Identity?.IsAuthenticated == true)
        {
            var destination = await CurrentUserDestinationAsync(returnUrl);
            return LocalRedirect(destination);
        }

        // Registration pages are always framed as the member panel, whatever returnUrl says.
        SetPanelViewData("/my");
        // A non-null result means the workflow owns this request; null falls through to the
        // classic form.
        var workflowResult = await BeginRegistrationFlowAsync(submit: false, returnUrl);
        if (workflowResult is not null)
        {
            return workflowResult;
        }

        await SetAlternativeSignInsAsync();
        await SetRequiredContactAsync();
        // Only a local returnUrl is carried into the form; anything else becomes null.
        return View(new RegisterInput { ReturnUrl = RequestedLocalUrl(returnUrl) });
    }

    /// <summary>
    /// Handles both a workflow step submission and the classic registration form.
    /// </summary>
    [HttpPost("register")]
    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("zenvavel-registration")]
    public async Task<IActionResult> Register(RegisterInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        SetPanelViewData("/my");

        // Checked before any registration work, so a signed-in user posting the form creates
        // nothing.
        if (User.Identity?.IsAuthenticated == true)
        {
            var current = await CurrentUserDestinationAsync(input.ReturnUrl);
            return LocalRedirect(current);
        }

        // The workflow runs before ModelState is examined, so in workflow mode RegisterInput's
        // validation never decides the response.
        var workflowResult = await BeginRegistrationFlowAsync(submit: true, input.ReturnUrl);
        if (workflowResult is not null)
        {
            return workflowResult;
        }

        if (!ModelState.IsValid)
        {
            await SetAlternativeSignInsAsync();
            await SetRequiredContactAsync();
            return View(input);
        }

        // BuildConfirmationUrl is passed as a delegate so the service can build an absolute
        // confirmation link around whatever token it creates.
        var result = await _selfRegistration.RegisterAsync(
            new SelfRegistrationRequest
            {
                FirstName = input.FirstName,
                LastName = input.LastName,
                MobileNumber = input.MobileNumber,
                NationalCode = input.NationalCode,
                Email = input.Email,
                Password = input.Password,
                IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            },
            BuildConfirmationUrl,
            HttpContext.RequestAborted);

        // Only the pending, masked and failed outcomes return here; any other outcome falls
        // through to signing the new user in.
        switch (result.Outcome)
        {
            case SelfRegistrationOutcome.AwaitingConfirmation:
            // Both outcomes redirect by confirmation id alone; when Confirmation is null the id is
            // absent and the pending page renders its stale state.
            case SelfRegistrationOutcome.Masked:
                // Identity already exists. Never reuse the primary CAPTCHA as an
                // unthrottled confirmation sender or replay a password-bearing POST.
                return RedirectToAction(
                    nameof(RegistrationPending),
                    new
                    {
                        confirmationId = result.Confirmation?.ConfirmationId,
                        returnUrl = input.ReturnUrl,
                    });

            case SelfRegistrationOutcome.Failed:
                // Each service error is shown as a form-level message.
                foreach (var error in result.Errors)
                    ModelState.AddModelError(string.Empty, error);
                await SetAlternativeSignInsAsync();
                await SetRequiredContactAsync();
                return View(input);
        }

        // The remaining outcome is expected to carry the created user; a null here would throw on
        // first use.
        var user = result.User!;
        var returnUrl = await SignInDestinationAsync(user, input.ReturnUrl);

        // A new self-registered account is never remembered across browser sessions.
        var outcome = await _twoFactorSignIns.SignInAfterPrimaryAsync(
            user,
            rememberMe: false,
            "registration",
            returnUrl,
            cancellationToken: HttpContext.RequestAborted);

        // A confirmation can still be in progress after sign-in, and only its masked destination
        // is shown to the user.
        if (result.Confirmation is not null)
        {
            TempData["Success"] =
                $"خوش آمدید! پیام تأیید به {result.Confirmation.MaskedDestination} فرستاده شد.";
        }

        return await CompletePrimarySignInAsync(
            outcome,
            user,
            "registration",
            false,
            returnUrl);
    }

    /// <summary>
    /// Renders the waiting page for one confirmation id; the id comes from a redirect or a link,
    /// not from a signed-in session.
    /// </summary>
    [HttpGet("registration-pending")]
    [AllowAnonymous]
    public async Task<IActionResult> RegistrationPending(Guid confirmationId, string? returnUrl = null)
    {
        SetPanelViewData("/my");
        var registration = await _settings.GetAsync<RegistrationConfirmationSettings>(HttpContext.RequestAborted);
        // With confirmation turned off there is nothing to wait for, so the user is sent to login.
        if (!registration.IsEnabled)
        {
            return RedirectToAction(nameof(Login), new { returnUrl });
        }

        var model = await BuildPendingAsync(confirmationId, returnUrl);
        return View(model);
    }

    /// <summary>
    /// Accepts a typed confirmation code for the confirmation named in the form.
    /// </summary>
    [HttpPost("registration-pending")]
    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("zenvavel-registration-confirmation")]
    public async Task<IActionResult> RegistrationPending(RegistrationPendingInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        SetPanelViewData("/my");
        // The purpose is fixed to Registration, so a code issued for another purpose does not
        // confirm here.
        var confirmed = await _registrationConfirmations.ConfirmByCodeAsync(
            input.ConfirmationId,
            input.Code,
            ConfirmationPurpose.Registration,
            HttpContext.RequestAborted);
        if (confirmed.IsFailure)
        {
            // A second submission after success shows the confirmed page, with returnUrl as its
            // model, instead of an error.
            if (confirmed.Error.Code == RegistrationConfirmationErrors.AlreadyConfirmed.Code)
            {
                return View("RegistrationConfirmed", input.ReturnUrl);
            }

            // The failed submission re-renders only its own confirmation's state.
            var failed = await BuildPendingAsync(input.ConfirmationId, input.ReturnUrl);
            ModelState.AddModelError(string.Empty, confirmed.Error.Message);
            return View(failed);
        }

        // A correct code signs the user in directly when the account now allows it.
        return await CompleteConfirmedSignInAsync(confirmed.Value.UserId, input.ReturnUrl);
    }

    /// <summary>
    /// Sends the confirmation again for one confirmation id and always redirects, so a refresh
    /// cannot repost.
    /// </summary>
    [HttpPost("registration-resend")]
    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("zenvavel-registration-confirmation")]
    public async Task<IActionResult> ResendRegistrationConfirmation(
        Guid confirmationId,
        string? returnUrl = null)
    {
        // The caller's IP is passed to the service, which can use it to limit sends.
        var resent = await _registrationConfirmations.ResendByHandleAsync(
            confirmationId,
            BuildConfirmationUrl,
            HttpContext.Connection.RemoteIpAddress?.ToString(),
            HttpContext.RequestAborted);

        if (resent.IsSuccess)
        {
            TempData["Success"] = $"پیام تأیید دوباره به {resent.Value.MaskedDestination} فرستاده شد.";
        }
        else
        {
            // An already confirmed account is sent to login rather than back to a pending page
            // with nothing to resend.
            if (resent.Error.Code == RegistrationConfirmationErrors.AlreadyConfirmed.Code)
            {
                TempData["Success"] = "این حساب پیش‌تر تأیید شده است. وارد شوید.";
                return RedirectToAction(nameof(Login), new { returnUrl });
            }

            TempData["Error"] = resent.Error.Message;
        }

        // Redirect with the stable submitted ID, never the active-only resend
        // state value. POST -> Redirect -> GET therefore does not resend again on
        // F5.
        return RedirectToAction(nameof(RegistrationPending), new { confirmationId, returnUrl });
    }

    /// <summary>
    /// Completes a confirmation from the emailed or messaged link.
    /// </summary>
    [HttpGet("confirm-registration")]
    [AllowAnonymous]
    [EnableRateLimiting("zenvavel-registration-confirmation")]
    public async Task<IActionResult> ConfirmRegistration(string? token, string? returnUrl = null)
    {
        SetPanelViewData("/my");

        var confirmed = await _registrationConfirmations.ConfirmByLinkAsync(
            token,
            HttpContext.RequestAborted);

        if (confirmed.IsSuccess)
        {
            // A link for any other purpose only confirms the address; the user goes to the
            // profile, through login first when not signed in.
            if (confirmed.Value.Purpose != ConfirmationPurpose.Registration)
            {
                TempData["Success"] = "ایمیل شما تأیید شد.";
                return User.Identity?.IsAuthenticated == true
                    ? LocalRedirect(Url.CulturePath("/my/profile"))
                    : RedirectToAction(nameof(Login), new { returnUrl = Url.CulturePath("/my/profile") });
            }

            // A registration link both confirms and signs in, as a typed code does.
            return await CompleteConfirmedSignInAsync(confirmed.Value.UserId, returnUrl);
        }

        // A repeated click on a used link shows the confirmed page rather than an error.
        if (confirmed.Error.Code == RegistrationConfirmationErrors.AlreadyConfirmed.Code)
        {
            return View("RegistrationConfirmed", returnUrl);
        }

        // The error text reaches the invalid-link view through TempData, since that view gets no
        // model.
        TempData["Error"] = confirmed.Error.Message;
        return View("RegistrationConfirmationInvalid");
    }

    /// <summary>
    /// Resumes the password account that is still waiting for registration
    /// confirmation.
    /// </summary>
    private async Task<IActionResult> ResumeHeldRegistrationAsync(AppUser user, string? returnUrl)
    {
        // Logged under its own event name, so unconfirmed logins are told apart from wrong
        // passwords.
        await _activityLogger.LogAsync("user.login.unconfirmed", "User", user.Id.ToString());

        // The correct password is taken as the trigger for a fresh send to the account's
        // confirmation destination.
        var resent = await _registrationConfirmations.ResendAsync(
            user.Id,
            BuildConfirmationUrl,
            HttpContext.Connection.RemoteIpAddress?.ToString(),
            HttpContext.RequestAborted);

        // When resending fails, the latest confirmation for the user supplies the id; if none
        // exists, Guid.Empty makes the pending page render its stale state.
        var id = resent.IsSuccess
            ? resent.Value.ConfirmationId
            : (await _registrationConfirmations.FindLatestForUserAsync(
                user.Id,
                HttpContext.RequestAborted))?.ConfirmationId ?? Guid.Empty;

        // One key is chosen per outcome, so the pending page shows either the success line or the
        // service's error message.
        TempData[resent.IsSuccess ? "Success" : "Error"] = resent.IsSuccess
            ? $"حساب شما هنوز تأیید نشده است. پیام تأیید دوباره به {resent.Value.MaskedDestination} فرستاده شد."
            : resent.Error.Message;

        return RedirectToAction(nameof(RegistrationPending), new { confirmationId = id, returnUrl });
    }

    /// <summary>
    /// Signs in a user whose registration was just confirmed, or sends them to login when a sign-in
    /// is not allowed now.
    /// </summary>
    private async Task<IActionResult> CompleteConfirmedSignInAsync(Guid userId, string? returnUrl)
    {
        var user = await _userManager.FindByIdAsync(userId.ToString());
        // A missing, inactive or not-yet-allowed account still hears that confirmation worked and
        // is asked to sign in by hand.
        if (user is null || !user.IsActive || !await _signInManager.CanSignInAsync(user))
        {
            TempData["Success"] = "حساب شما تأیید شد. اکنون وارد شوید.";
            return RedirectToAction(nameof(Login), new { returnUrl });
        }

        var destination = await SignInDestinationAsync(user, returnUrl);
        // Follows the same coordinator path as a password sign-in, so a second-step requirement
        // still applies after confirmation.
        var outcome = await _twoFactorSignIns.SignInAfterPrimaryAsync(
            user,
            rememberMe: false,
            "registration",
            destination,
            cancellationToken: HttpContext.RequestAborted);

        // Set before the outcome is handled, so the message also shows on the second-step page if
        // one is required.
        TempData["Success"] = "حساب شما تأیید شد. خوش آمدید!";
        return await CompletePrimarySignInAsync(
            outcome,
            user,
            "registration",
            false,
            destination);
    }

    /// <summary>
    /// Builds the pending page model from one confirmation only, falling back to settings for
    /// display values when that confirmation is gone.
    /// </summary>
    private async Task<RegistrationPendingInput> BuildPendingAsync(
        Guid confirmationId,
        string? returnUrl)
    {
        var registration = await _settings.GetAsync<RegistrationConfirmationSettings>(
            HttpContext.RequestAborted);
        // An unknown or replaced id renders a non-resendable state. It must never
        // fall back to the globally active confirmation of another pending
        // registration, because the public form accepts only its own id.
        var confirmation = confirmationId == Guid.Empty
            ? null
            : await _registrationConfirmations.FindActiveAsync(
                confirmationId,
                ConfirmationPurpose.Registration,
                HttpContext.RequestAborted);
        // The channel recorded on the confirmation wins; the configured channel is used only when
        // the confirmation is missing.
        var channel = _confirmationChannels.Find(confirmation?.ChannelKey ?? registration.Channel);

        // RequiresCode prefers the confirmation's own proof over the channel's; the countdowns and
        // sends default to 0 and IsStale is true when no active confirmation was found.
        return new RegistrationPendingInput
        {
            ConfirmationId = confirmationId,
            ReturnUrl = returnUrl,
            RequiresCode = (confirmation?.Proof ?? channel?.Proof)
                == RegistrationConfirmationProof.Code,
            MaskedDestination = confirmation?.MaskedDestination ?? string.Empty,
            ChannelName = channel?.DisplayName ?? string.Empty,
            IsEmailChannel = channel?.Contact == RegistrationContactChannel.Email,
            CodeLength = registration.CodeLength,
            SecondsUntilExpiry = confirmation?.SecondsUntilExpiry ?? 0,
            SecondsUntilResend = confirmation?.SecondsUntilResend ?? 0,
            SendsRemaining = confirmation?.SendsRemaining ?? 0,
            IsStale = confirmation is null,
        };
    }

    /// <summary>
    /// Returns null when the classic form should handle the request, or the result that the
    /// workflow produced.
    /// </summary>
    private async Task<IActionResult?> BeginRegistrationFlowAsync(
        bool submit,
        string? returnUrl)
    {
        var settings = await _settings.GetAsync<RegistrationFlowSettings>(HttpContext.RequestAborted);
        // Only the Workflow experience uses this path; any other setting returns null at once.
        if (settings.Experience != RegistrationExperience.Workflow)
        {
            return null;
        }

        // The host is resolved per request and is optional; without it registration falls back to
        // the classic form.
        if (HttpContext.RequestServices.GetService(typeof(WorkflowRunHost)) is not WorkflowRunHost host)
        {
            return null;
        }

        const string workflowKey = "identity.registration";
        // A non-local returnUrl is replaced by the culture-prefixed member home, so the workflow
        // always receives a local URL.
        var safeReturnUrl = RequestedLocalUrl(returnUrl) ?? Url.CulturePath("/my");
        var input = new JsonObject
        {
            ["returnUrl"] = safeReturnUrl,
        };
        // Workflow forms post back to Register with the same filtered returnUrl, so the next step
        // keeps it.
        var actionUrl = Url.Action(nameof(Register), new { returnUrl = safeReturnUrl });

        // The first GET begins a run; a POST submits the current step with the raw form fields.
        var result = submit
            ? await host.SubmitAsync(
                HttpContext,
                workflowKey,
                actionUrl,
                WorkflowRunHost.ReadForm(Request),
                input,
                HttpContext.RequestAborted)
            : await host.BeginAsync(
                HttpContext,
                workflowKey,
                actionUrl,
                input,
                HttpContext.RequestAborted);

        // NotAvailable, Step and Redirect return here. Any other action is treated as finished, so
        // Finished must be set for it.
        switch (result.Action)
        {
            // NotAvailable hands control back to the classic form.
            case WorkflowHostAction.NotAvailable:
                return null;
            case WorkflowHostAction.Step:
                await SetAlternativeSignInsAsync();
                // Each step renders in RegisterFlow with the external-provider list and the OTP
                // switch beside it.
                return View("RegisterFlow", result.Step);
            case WorkflowHostAction.Redirect:
                // RedirectUrl is expected whenever the action is Redirect; LocalRedirect throws if
                // the URL is not local.
                return LocalRedirect(result.RedirectUrl!);
        }

        // From here the run is treated as finished, so Finished is expected to be set.
        var finished = result.Finished!;
        // Only a "pending" outcome with a parseable confirmationId goes to the pending page; for
        // example, a missing or malformed id falls through to the checks below.
        if (string.Equals(finished.Outcome, "pending", StringComparison.Ordinal)
            && Guid.TryParse(result.Variables?.GetString("confirmationId"), out var pendingId))
        {
            return RedirectToAction(
                nameof(RegistrationPending),
                new
                {
                    confirmationId = pendingId,
                    returnUrl = result.Variables?.GetString("returnUrl") ?? safeReturnUrl,
                });
        }

        // A successful run that signed the user in sends them on through the permission-filtered
        // destination.
        if (!finished.IsFaulted && User.Identity?.IsAuthenticated == true)
        {
            var destination = await CurrentUserDestinationAsync(safeReturnUrl);
            return LocalRedirect(destination);
        }

        // If the runtime reports the registration's own validation messages, show
        // them to the user instead of the generic finish message.
        var registrationErrors = result.Variables?.GetString("registrationErrors");
        // A new model is built with every field copied except Message, which is replaced by the
        // registration errors.
        if (!string.IsNullOrEmpty(registrationErrors))
        {
            finished = new WorkflowRunFinishedModel
            {
                Kind = finished.Kind,
                Outcome = finished.Outcome,
                IsFaulted = finished.IsFaulted,
                RedirectUrl = finished.RedirectUrl,
                Message = registrationErrors,
            };
        }

        // Faulted runs and runs that did not sign anyone in end on the finish view.
        return View("RegisterFlowFinished", finished);
    }

    /// <summary>
    /// Builds an absolute link with the request's scheme, because the link is opened from a message
    /// outside the site; an empty string is returned if no route matches.
    /// </summary>
    private string? BuildConfirmationUrl(string token)
        => Url.Action(
               nameof(ConfirmRegistration),
               "Account",
               new { area = "Admin", token },
               Request.Scheme)
           ?? string.Empty;

    /// <summary>
    /// Tells the form whether email must be entered, under the key the view reads.
    /// </summary>
    private async Task SetRequiredContactAsync()
    {
        ViewData[EmailRequiredViewDataKey] = await _selfRegistration.IsEmailRequiredAsync(
            HttpContext.RequestAborted);
    }

    /// <summary>
    /// The optional challengeId lets the form remember a code already sent, so a too-soon resend
    /// can resume it.
    /// </summary>
    [HttpGet("otp-login")]
    [AllowAnonymous]
    public async Task<IActionResult> OtpLogin(
        string? returnUrl = null,
        Guid? challengeId = null)
    {
        SetPanelViewData(returnUrl);
        var settings = await _settings.GetAsync<OtpSettings>();
        // With OTP sign-in off, the page is never shown and the user is sent back to login with an
        // error.
        if (!settings.IsEnabled)
        {
            TempData["Error"] = "ورود با پیامک روی این سایت فعال نیست.";
            return RedirectToAction(nameof(Login), new { returnUrl });
        }

        return View(new OtpLoginInput { ReturnUrl = returnUrl, ChallengeId = challengeId });
    }

    [HttpPost("otp-login")]
    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("zenvavel-login")]
    public async Task<IActionResult> OtpLogin(OtpLoginInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        SetPanelViewData(input.ReturnUrl);

        // Invalid input re-renders without asking for a code.
        if (!ModelState.IsValid)
        {
            return View(input);
        }

        // Requests a login code for the number; the service can refuse and return an error code,
        // such as a request made too soon.
        var result = await _oneTimeCodes.RequestAsync(
            input.MobileNumber,
            "login",
            HttpContext.Connection.RemoteIpAddress?.ToString(),
            HttpContext.RequestAborted);

        if (result.IsFailure)
        {
            // A code is already in hand: a too-soon request for the same number
            // resumes the pending code instead of failing.
            if (result.Error.Code == "otp.too_soon"
                && input.ChallengeId is { } id
                && await _oneTimeCodes.FindActiveAsync(
                    id,
                    "login",
                    input.MobileNumber,
                    HttpContext.RequestAborted) is not null)
            {
                // The too-soon message is still shown on the code page, so the user knows no new
                // code was sent.
                TempData["Error"] = result.Error.Message;
                return RedirectToAction(nameof(TwoStep), new { challengeId = id, input.ReturnUrl });
            }
            ModelState.AddModelError(string.Empty, result.Error.Message);
            return View(input);
        }

        // The challenge id, not the number, goes into the log and the redirect.
        await _activityLogger.LogAsync("user.otp.requested", "OtpChallenge", result.Value.ChallengeId.ToString());
        return RedirectToAction(nameof(TwoStep), new { challengeId = result.Value.ChallengeId, input.ReturnUrl });
    }

    /// <summary>
    /// Shows the code entry form for an active challenge.
    /// </summary>
    [HttpGet("two-step")]
    [AllowAnonymous]
    public async Task<IActionResult> TwoStep(Guid challengeId, string? returnUrl = null)
    {
        SetPanelViewData(returnUrl);
        var settings = await _settings.GetAsync<OtpSettings>();
        // A disabled OTP setting or an empty id sends the user to login before any lookup.
        if (!settings.IsEnabled || challengeId == Guid.Empty)
        {
            return RedirectToAction(nameof(Login), new { returnUrl });
        }

        // No number is given here, so the challenge is found by id and purpose alone.
        var challenge = await _oneTimeCodes.FindActiveAsync(
            challengeId, "login", cancellationToken: HttpContext.RequestAborted);
        if (challenge is null)
        {
            // A missing or expired challenge sends the user back to request a new code.
            TempData["Error"] = OneTimeCodeErrors.Expired.Message;
            return RedirectToAction(nameof(OtpLogin), new { returnUrl });
        }

        return View(new TwoStepInput
        {
            ChallengeId = challengeId,
            ReturnUrl = returnUrl,
            CodeLength = settings.CodeLength,
            LifetimeMinutes = settings.LifetimeMinutes,
            SecondsUntilExpiry = challenge.SecondsUntilExpiry,
            SecondsUntilResend = challenge.SecondsUntilResend,
        });
    }

    /// <summary>
    /// Verifies the code, finds or creates the account for the verified number, and signs it in.
    /// </summary>
    [HttpPost("two-step")]
    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("zenvavel-login")]
    public async Task<IActionResult> TwoStep(TwoStepInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        SetPanelViewData(input.ReturnUrl);
        var settings = await _settings.GetAsync<OtpSettings>();
        // Display values are always taken from settings and overwrite anything posted, before any
        // re-render.
        input.CodeLength = settings.CodeLength;
        input.LifetimeMinutes = settings.LifetimeMinutes;
        var challenge = await _oneTimeCodes.FindActiveAsync(
            input.ChallengeId,
            "login",
            cancellationToken: HttpContext.RequestAborted);
        // The countdowns are refreshed from the challenge and read 0 once it is gone.
        input.SecondsUntilExpiry = challenge?.SecondsUntilExpiry ?? 0;
        input.SecondsUntilResend = challenge?.SecondsUntilResend ?? 0;

        // A missing code becomes an empty string, and on success Value carries the verified phone
        // number used for lookup below.
        var verified = await _oneTimeCodes.VerifyAsync(
            input.ChallengeId, input.Code ?? string.Empty, "login", HttpContext.RequestAborted);
        if (verified.IsFailure)
        {
            ModelState.AddModelError(string.Empty, verified.Error.Message);
            return View(input);
        }

        // A lookup miss covers both an unknown number and a number that cannot be normalized.
        var user = await FindByPhoneAsync(verified.Value);
        if (user is null)
        {
            // Account existence is decided by the controller, HERE, not by the
            // service: the service only proves that someone owns this number.
            if (!settings.AllowRegistration)
            {
                ModelState.AddModelError(string.Empty, "حسابی با این شمارهٔ موبایل وجود ندارد.");
                return View(input);
            }

            // Creation returns null both when the number cannot be normalized and when Identity
            // rejects the new user.
            user = await CreateFromPhoneAsync(verified.Value);
            if (user is null)
            {
                ModelState.AddModelError(string.Empty, "ساخت حساب برای این شماره ممکن نشد.");
                return View(input);
            }
        }

        // An inactive account stays refused even though the phone was proven.
        if (!user.IsActive)
        {
            ModelState.AddModelError(string.Empty, "این حساب غیرفعال است.");
            return View(input);
        }

        // This path does no password check, so lockout is tested explicitly; a locked account is
        // refused and logged.
        if (await _userManager.IsLockedOutAsync(user))
        {
            await _activityLogger.LogAsync("user.login.lockedout", "User", user.Id.ToString());
            ModelState.AddModelError(string.Empty, "حساب کاربری به دلیل تلاش‌های ناموفق موقتاً قفل شده است.");
            return View(input);
        }

        // Proving control of the number is phone confirmation, whether this
        // account was just created or already existed.
        if (!user.PhoneNumberConfirmed)
        {
            // Saved before CanSignInAsync, so an Identity option that requires a confirmed phone
            // is met by this sign-in.
            user.PhoneNumberConfirmed = true;
            await _userManager.UpdateAsync(user);
        }

        // CanSignInAsync applies Identity's sign-in requirements, such as confirmed email or
        // account, which proving the phone may not satisfy.
        if (!await _signInManager.CanSignInAsync(user))
        {
            ModelState.AddModelError(string.Empty, "ورود به این حساب در حال حاضر مجاز نیست.");
            return View(input);
        }

        var returnUrl = await SignInDestinationAsync(user, input.ReturnUrl);
        // OTP sign-ins are never persistent; the channel label is passed both as the channel and
        // as the coordinator's extra argument.
        var outcome = await _twoFactorSignIns.SignInAfterPrimaryAsync(
            user,
            rememberMe: false,
            "one-time-code",
            returnUrl,
            "one-time-code",
            HttpContext.RequestAborted);

        return await CompletePrimarySignInAsync(
            outcome,
            user,
            "one-time-code",
            false,
            returnUrl);
    }

    /// <summary>
    /// Looks up by the number that was verified, not by what the input claimed.
    /// The service normalized it for delivery; lookup must not mistake a national
    /// form for a country-code-without-plus one.
    /// </summary>
    private Task<AppUser?> FindByPhoneAsync(string international)
    {
        // A number that cannot be normalized matches no one, so the caller treats it as an unknown
        // account.
        if (!SmsPhoneNumbers.TryNormalize(international, out var phone))
        {
            return Task.FromResult<AppUser?>(null);
        }

        // Compared against both stored shapes rather than one.
        var stored = phone.International;
        var local = phone.National;
        // An account whose number is stored in either the international or the national form is
        // found.
        return _userManager.Users.FirstOrDefaultAsync(
            u => u.PhoneNumber == stored || u.PhoneNumber == local);
    }

    /// <summary>
    /// OTP proves a phone, and a phone alone seeds nothing the profile flow
    /// requires, so the account is created explicitly named with the local
    /// number.
    /// </summary>
    private async Task<AppUser?> CreateFromPhoneAsync(string international)
    {
        // A number that cannot be normalized creates nothing, and the caller shows the creation
        // error.
        if (!SmsPhoneNumbers.TryNormalize(international, out var phone))
        {
            return null;
        }

        // The national form becomes the user name, phone and display name, and the account is
        // marked confirmed and active at once because the phone was just proven.
        var user = new AppUser
        {
            UserName = phone.National,
            PhoneNumber = phone.National,
            PhoneNumberConfirmed = true,
            DisplayName = phone.National,
            RegistrationSource = "local",
            IsActive = true,
            RegistrationConfirmedOnUtc = DateTimeOffset.UtcNow,
        };

        // Created without a password, so this account signs in by one-time code until a password
        // is set; a failure such as a duplicate user name returns null.
        var created = await _userManager.CreateAsync(user);
        if (!created.Succeeded)
        {
            return null;
        }

        // Every account created here gets the Member role, and the log records otp as its source.
        await _memberRoles.AssignDefaultRoleAsync(user, "Member", HttpContext.RequestAborted);
        await _activityLogger.LogAsync("user.registered", "User", user.Id.ToString(), "source=otp");
        return user;
    }

    [HttpGet("forgot-password")]
    [AllowAnonymous]
    public IActionResult ForgotPassword()
    {
        // Passing null frames the page as the admin panel.
        SetPanelViewData(null);
        return View(new ForgotPasswordInput());
    }

    [HttpPost("forgot-password")]
    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("zenvavel-login")]
    public async Task<IActionResult> ForgotPassword(ForgotPasswordInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        SetPanelViewData(null);
        if (!ModelState.IsValid)
        {
            return View(input);
        }

        // Only email identifies the account here; user names and phone numbers are not tried.
        var user = await _userManager.FindByEmailAsync(input.Email);
        if (user is not null && user.IsActive)
        {
            var token = await _userManager.GeneratePasswordResetTokenAsync(user);
            // The token is Base64Url-encoded so it survives a query string; the POST action
            // reverses it with Base64UrlDecode.
            var encoded = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(token));
            // The link carries the email and the encoded token as query values and uses the
            // request's scheme, because it is opened from an inbox.
            var resetUrl = Url.Action(
                nameof(ResetPassword),
                "Account",
                new { area = "Admin", email = input.Email, code = encoded },
                Request.Scheme);

            // Generic success follows the public miss-path.
            if (!string.IsNullOrWhiteSpace(resetUrl))
            {
                // The site name and URL are HTML-encoded for the body; the subject line uses the
                // raw site name.
                var branding = await _brandingProvider.GetAsync(HttpContext.RequestAborted);
                var siteName = System.Text.Encodings.Web.HtmlEncoder.Default.Encode(branding.SiteName);
                var safeUrl = System.Text.Encodings.Web.HtmlEncoder.Default.Encode(resetUrl);

                var message = new EmailMessage(
                    [input.Email],
                    $"بازیابی گذرواژه {branding.SiteName}",
                    $"<p>برای انتخاب گذرواژه جدید در {siteName} روی پیوند زیر بزنید.</p>" +
                    $"<p><a href=\"{safeUrl}\">بازیابی گذرواژه</a></p>" +
                    "<p>اگر این درخواست را شما ثبت نکرده‌اید، این پیام را نادیده بگیرید.</p>");

                // The send is awaited before logging, so an exception from the sender skips the
                // log and the sent page.
                await _emailSender.SendAsync(message, HttpContext.RequestAborted);

                await _activityLogger.LogAsync(
                    "user.password_reset.requested", "User", user.Id.ToString());
            }
        }

        // The same view is returned whether or not an account matched or a message was sent.
        return View("ForgotPasswordSent");
    }

    [HttpGet("reset-password")]
    [AllowAnonymous]
    public IActionResult ResetPassword(string? email, string? code)
    {
        SetPanelViewData(null);
        // Only the presence of both values is checked here; the token itself is checked when the
        // form is posted.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code))
        {
            return View("ResetPasswordInvalid");
        }

        return View(new ResetPasswordInput { Email = email, Code = code });
    }

    [HttpPost("reset-password")]
    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("zenvavel-login")]
    public async Task<IActionResult> ResetPassword(ResetPasswordInput input)
    {
        // The user is looked up by email again, so the email in the form decides which account the
        // token is tested against.
        ArgumentNullException.ThrowIfNull(input);
        SetPanelViewData(null);
        if (!ModelState.IsValid)
        {
            return View(input);
        }

        var user = await _userManager.FindByEmailAsync(input.Email);
        if (user is null || !user.IsActive)
        {
            // Never confirm which half of the (email, token) pair was wrong.
            return View("PasswordResetComplete");
        }

        string decodedToken;
        try
        {
            // Base64UrlDecode throws FormatException on malformed input, which is reported as an
            // invalid link.
            decodedToken = Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(input.Code));
        }
        catch (FormatException)
        {
            ModelState.AddModelError(string.Empty, "پیوند بازیابی معتبر نیست یا منقضی شده است.");
            return View(input);
        }

        // Identity checks both the token and the password rules, so one failure list covers both
        // kinds of error.
        var result = await _userManager.ResetPasswordAsync(user, decodedToken, input.Password);
        if (!result.Succeeded)
        {
            // Each Identity error code is shown through the localized table, never as its English
            // description.
            foreach (var error in result.Errors)
                ModelState.AddModelError(
                    string.Empty,
                    LocalizeIdentityError(error.Code));

            return View(input);
        }

        await _activityLogger.LogAsync("user.password_reset.completed", "User", user.Id.ToString());
        return View("PasswordResetComplete");
    }

    [HttpPost("logout")]
    [ValidateAntiForgeryToken]
    [Authorize]
    [AllowWithoutTwoFactor]
    public async Task<IActionResult> Logout()
    {
        // The logout is logged before the sign-out call clears the cookie.
        await _activityLogger.LogAsync("user.logout");
        await _signInManager.SignOutAsync();
        // Redirecting after the POST keeps a refresh from reposting the form.
        return RedirectToAction(nameof(LoggedOut));
    }

    [HttpGet("logged-out")]
    [AllowAnonymous]
    public IActionResult LoggedOut()
    {
        SetPanelViewData(null);
        return View();
    }

    /// <summary>
    /// Shown after a forbidden request; the panel framing is replaced below for signed-in users.
    /// </summary>
    [HttpGet("access-denied")]
    [AllowAnonymous]
    public async Task<IActionResult> AccessDenied(string? returnUrl = null)
    {
        SetPanelViewData(returnUrl);

        // Point a signed-in operator at their own panel (admin or user) rather
        // than the login page: the 403 they hit is about that panel, and bouncing
        // to login only re-lands them where they already are.
        if (User.Identity?.IsAuthenticated == true)
        {
            // Passing null makes the home the user's first reachable panel, not the page that was
            // denied.
            var destination = await CurrentUserDestinationAsync(null);
            ViewData["AuthPanelHome"] = destination;
            // Only the path base is stripped before lookup; a path owned by no panel gets the
            // fixed fallback title.
            ViewData["AuthPanelTitle"] = _panelAccess.FindOwningPanel(ApplicationPath(destination))?.DisplayName
                                         ?? "پوشش";
        }

        return View();
    }

    /// <summary>
    /// Resolves the login name to a user; values without '@' are looked up by user name only.
    /// </summary>
    private async Task<AppUser?> FindUserAsync(string value)
    {
        // The user name is tried first; a value with '@' falls back to the email.
        return await _userManager.FindByNameAsync(value)
               ?? (value.Contains('@', StringComparison.Ordinal)
                   ? await _userManager.FindByEmailAsync(value)
                   : null);
    }

    /// <summary>
    /// Turns the coordinator's outcome into a response; every primary sign-in in this controller
    /// ends here.
    /// </summary>
    private async Task<IActionResult> CompletePrimarySignInAsync(
        CoordinatedSignInOutcome outcome,
        AppUser user,
        string channel,
        bool rememberMe,
        string returnUrl)
    {
        switch (outcome)
        {
            case CoordinatedSignInOutcome.SignedIn:
                // Recorded only now that the account's own second-step policy
                // has been settled.
                await _loginSuccesses.RecordAsync(user, channel, rememberMe, HttpContext.RequestAborted);
                // LocalRedirect throws for a non-local URL, and the URLs passed here come from
                // SignInDestinationAsync or Url.CulturePath.
                return LocalRedirect(returnUrl);

            case CoordinatedSignInOutcome.RequiresTwoFactor:
            // Both outcomes go to the second-step area, which decides whether to challenge or
            // enroll.
            case CoordinatedSignInOutcome.RequiresEnrollment:
                // Password was correct — this redirect reveals nothing a denial
                // would have hidden, and the page only ever shows the signed-in
                // user their own methods.
                return RedirectToAction(
                    "Index",
                    "TwoFactor",
                    new { area = "Admin" });

            default:
                // A further coordinated outcome must add a branch here, never fall
                // through to a silently unsettled sign-in.
                throw new InvalidOperationException(
                    $"Unknown coordinated sign-in outcome '{outcome}'.");
        }
    }

    /// <summary>
    /// Renders the Login view directly instead of redirecting, so the ModelState error is shown on
    /// the form.
    /// </summary>
    private async Task<IActionResult> ExternalLoginErrorAsync(string message, string? returnUrl)
    {
        SetPanelViewData(returnUrl);
        ModelState.AddModelError(string.Empty, message);
        await SetAlternativeSignInsAsync();
        return View("Login", new LoginInput { ReturnUrl = returnUrl });
    }

    /// <summary>
    /// Both values are read fresh for each render, so a provider or OTP switch changed in settings
    /// shows up at once.
    /// </summary>
    private async Task SetAlternativeSignInsAsync()
    {
        ViewData[ExternalProvidersViewDataKey] = await _externalAuth.GetUsableProvidersAsync(
            HttpContext.RequestAborted);
        ViewData[OtpSignInViewDataKey] = (await _settings.GetAsync<OtpSettings>(HttpContext.RequestAborted)).IsEnabled;
    }

    private string? RequestedLocalUrl(string? returnUrl)
        => Url.IsLocalUrl(returnUrl) ? returnUrl : null;

    /// <summary>
    /// The return URL must be local and inside a panel the user can actually
    /// enter; otherwise the user goes to the first panel they can reach.
    /// </summary>
    private async Task<string> SignInDestinationAsync(
        AppUser user,
        string? returnUrl)
    {
        // A non-local returnUrl is dropped here and the reachable-panel fallback decides.
        var requested = RequestedLocalUrl(returnUrl);
        var permissions = await _permissionChecker.GetEffectivePermissionsAsync(
            user.Id,
            HttpContext.RequestAborted);
        // The SuperAdmin role is passed alongside permissions, so panel checks can let that role
        // in.
        var isSuperAdmin = await _userManager.IsInRoleAsync(user, "SuperAdmin");

        if (requested is not null)
        {
            // Both the path base and any culture prefix are removed before the panel is looked up.
            var requestedPanel = _panelAccess.FindOwningPanel(PanelApplicationPath(requested));
            // A local URL that no panel owns is kept as requested; only a URL inside a panel the
            // user cannot enter is replaced.
            if (requestedPanel is null
                || _panelAccess.CanEnter(requestedPanel, permissions, isSuperAdmin))
            {
                return requested;
            }
        }

        // The first panel the user can reach supplies the home; none reachable sends them to the
        // site root.
        var home = _panelAccess.FindReachablePanel(permissions, isSuperAdmin);
        // Url.Content resolves "~" against the path base, so the returned URL works under a
        // virtual directory.
        return Url.Content(home is null ? "~/" : "~" + home.HomeUrl);
    }

    private async Task<string> CurrentUserDestinationAsync(string? returnUrl)
    {
        // A cookie whose user no longer exists resolves to the site root instead of a panel.
        var user = await _userManager.GetUserAsync(User);

        return user is null
            ? Url.Content("~/")
            : await SignInDestinationAsync(user, returnUrl);
    }

    /// <summary>
    /// Produces the path used for panel lookup, or null when returnUrl is null.
    /// </summary>
    private string? PanelApplicationPath(string? returnUrl)
    {
        var applicationPath = ApplicationPath(returnUrl);
        return applicationPath is null
            ? null
            : ContentCulturePaths.StripCulturePrefix(applicationPath, _cultures);
    }

    /// <summary>
    /// Removes the request's path base case-insensitively, so "/App/my/orders" under path base
    /// "/app" becomes "/my/orders".
    /// </summary>
    private string? ApplicationPath(string? returnUrl)
    {
        var pathBase = Request.PathBase.Value;
        if (string.IsNullOrEmpty(returnUrl)
            || string.IsNullOrEmpty(pathBase)
            || !returnUrl.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase))
        {
            // Without a path base, or when the URL does not start with it, the URL is returned
            // unchanged.
            return returnUrl;
        }

        return returnUrl[pathBase.Length..];
    }

    /// <summary>
    /// Frames the page as the member panel or the admin panel, based on where returnUrl points.
    /// </summary>
    private void SetPanelViewData(string? returnUrl)
    {
        var applicationPath = ApplicationPath(returnUrl);
        // A non-local returnUrl always frames the admin panel, whatever its path.
        var memberPanel = Url.IsLocalUrl(returnUrl) && MyPanelPaths.IsMyPanel(applicationPath, HttpContext);

        ViewData["AuthPanelTitle"] = memberPanel ? "پنل کاربری" : "پنل مدیریت";
        // The member home comes from MyPanelPaths for the requested path; otherwise the admin root
        // is used.
        ViewData["AuthPanelHome"] = Url.Content(memberPanel
            ? "~" + MyPanelPaths.HomeFor(applicationPath, HttpContext)
            : "~/admin");
    }

    // IdentityError.Code is a fixed English code; the string shown to the user
    // comes from this table. Unknown or future codes fall back to a generic
    // message rather than echoing English.
    private static string LocalizeIdentityError(string code)
        => code switch
        {
            "PasswordTooShort" => "گذرواژه از حداقل طول مجاز کوتاه‌تر است.",
            "PasswordRequiresDigit" => "گذرواژه باید حداقل یک عدد داشته باشد.",
            "PasswordRequiresLower" => "گذرواژه باید حداقل یک حرف کوچک انگلیسی داشته باشد.",
            "PasswordRequiresUpper" => "گذرواژه باید حداقل یک حرف بزرگ انگلیسی داشته باشد.",
            "PasswordRequiresNonAlphanumeric" => "گذرواژه باید حداقل یک نماد داشته باشد.",
            "DuplicateUserName" => "این شماره موبایل قبلاً ثبت شده است.",
            "DuplicateEmail" => "این ایمیل قبلاً برای حساب دیگری ثبت شده است.",
            "InvalidUserName" => "شماره موبایل واردشده برای نام کاربری معتبر نیست.",
            "InvalidEmail" => "ایمیل واردشده معتبر نیست.",
            "InvalidToken" => "پیوند بازیابی معتبر نیست یا منقضی شده است.",
            _ => "انجام درخواست ممکن نشد. اطلاعات را بررسی و دوباره تلاش کنید.",
        };
}
