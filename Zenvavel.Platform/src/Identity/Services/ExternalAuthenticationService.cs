/*
 * Turns an identity returned by an external login provider into a decision about a local account.
 * SignInAsync first requires the provider to be in the catalog and usable. It then tries, in
 * order, an existing provider link, a local account with the same email, and a brand-new member.
 * Every path ends in an ExternalSignInResult: SignedIn, Linked, Registered, or Failed with a
 * user-facing message. Admin settings are read once per sign-in and passed down to the linking and
 * registration helpers, which also write activity-log entries and, for a link, send a notification
 * email.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Security.ExternalAuth;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

public sealed class ExternalAuthenticationService
{
    private readonly SignInManager<AppUser> _signInManager;
    private readonly UserManager<AppUser> _userManager;
    private readonly IExternalLoginProviderCatalog _catalog;
    private readonly IExternalLoginStateProvider _stateProvider;
    private readonly ISettingsService _settings;
    private readonly IActivityLogger _activityLogger;
    private readonly IEmailSender _emailSender;
    private readonly IAdminBrandingProvider _brandingProvider;
    private readonly MemberRoleService _memberRoles;
    private readonly ILogger<ExternalAuthenticationService> _logger;

    public ExternalAuthenticationService(
        SignInManager<AppUser> signInManager,
        UserManager<AppUser> userManager,
        IExternalLoginProviderCatalog catalog,
        IExternalLoginStateProvider stateProvider,
        ISettingsService settings,
        IActivityLogger activityLogger,
        IEmailSender emailSender,
        IAdminBrandingProvider brandingProvider,
        MemberRoleService memberRoles,
        ILogger<ExternalAuthenticationService> logger)
    {
        _signInManager = signInManager;
        _userManager = userManager;
        _catalog = catalog;
        _stateProvider = stateProvider;
        _settings = settings;
        _activityLogger = activityLogger;
        _emailSender = emailSender;
        _brandingProvider = brandingProvider;
        _memberRoles = memberRoles;
        _logger = logger;
    }

    /// <summary>Providers that both appear in the catalog and have credentials - what the login page offers.</summary>
    public async Task<IReadOnlyList<ExternalLoginProviderState>> GetUsableProvidersAsync(
        CancellationToken cancellationToken = default)
    {
        // Filters down to usable providers and materialises the result, so callers get a fixed
        // list rather than a query that re-runs on each enumeration.
        var states = await _stateProvider.GetStatesAsync(cancellationToken).ConfigureAwait(false);
        return [.. states.Where(static state => state.IsUsable)];
    }

    public async Task<bool> IsUsableAsync(string scheme, CancellationToken cancellationToken = default)
    {
        var state = await _stateProvider.GetStateAsync(scheme, cancellationToken).ConfigureAwait(false);
        // An unknown scheme yields a null state, and `is true` treats that as not usable.
        return state?.IsUsable is true;
    }

    /// <summary>
    /// Resolves a returned external identity to a local account - an existing link, a verified-email
    /// match, or a brand-new member - and reports whether that account may sign in.
    /// </summary>
    public async Task<ExternalSignInResult> SignInAsync(
        ExternalLoginInfo info,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(info);

        var descriptor = _catalog.Find(info.LoginProvider);
        // The descriptor is needed later for its scheme, display name and registration source;
        // short-circuiting means an uncatalogued provider never reaches the state provider.
        if (descriptor is null || !await IsUsableAsync(info.LoginProvider, cancellationToken).ConfigureAwait(false))
        {
            return Failed("این روش ورود در حال حاضر فعال نیست.");
        }

        var options = await _settings.GetAsync<ExternalAuthSettings>(cancellationToken).ConfigureAwait(false);

        // A link on (provider, provider key) wins over any email match, so a user whose provider
        // email has changed still reaches the linked account.
        var linkedUser = await _userManager.FindByLoginAsync(info.LoginProvider, info.ProviderKey).ConfigureAwait(false);
        if (linkedUser is not null)
        {
            // The checks run from most to least specific, so an inactive or locked-out account
            // gets its own message before the general CanSignInAsync refusal.
            if (!linkedUser.IsActive)
            {
                return Failed("این حساب کاربری غیرفعال است. با پشتیبانی تماس بگیرید.");
            }
            if (await _userManager.IsLockedOutAsync(linkedUser).ConfigureAwait(false))
            {
                return Failed("حساب کاربری به دلیل تلاش‌های ناموفق موقتاً قفل شده است.");
            }
            if (!await _signInManager.CanSignInAsync(linkedUser).ConfigureAwait(false))
            {
                return Failed("ورود به این حساب در حال حاضر مجاز نیست.");
            }
            // Profile completion is requested whenever ProfileCompletedOnUtc has never been set.
            return new ExternalSignInResult(
                ExternalSignInOutcome.SignedIn,
                linkedUser,
                null,
                NeedsProfileCompletion: !linkedUser.ProfileCompletedOnUtc.HasValue);
        }

        // Nothing linked yet - fall back to matching a local account by its email address, but only
        // when the external account vouches that the address is genuinely verified and the admin has
        // opted into that linking.
        var email = Normalize(info.Principal.FindFirstValue(ClaimTypes.Email));
        // Normalize maps a missing or whitespace-only claim to null, so both cases are refused
        // here.
        if (string.IsNullOrEmpty(email))
        {
            return Failed($"حساب {descriptor.DisplayName} باید یک ایمیل معتبر در اختیار سایت بگذارد.");
        }

        // The domain rule runs before the account lookup, so it restricts linking to existing
        // accounts as well as new registrations.
        if (!IsEmailDomainAllowed(email, options))
        {
            return Failed("ثبت‌نام با این دامنهٔ ایمیل در این سایت مجاز نیست.");
        }

        // The verification flag gates email linking and also becomes EmailConfirmed on a newly
        // registered account.
        var emailVerified = IsEmailVerified(info.Principal);
        var existing = await _userManager.FindByEmailAsync(email).ConfigureAwait(false);
        if (existing is not null)
        {
            // Once any account owns this email, registration is never attempted, even when linking
            // is then refused.
            return await LinkExistingAccountAsync(existing, info, descriptor, options, emailVerified, cancellationToken)
                .ConfigureAwait(false);
        }

        // This setting only blocks creating new members; linked and email-matched accounts are
        // unaffected.
        if (!options.AllowExternalRegistration)
        {
            return Failed($"ثبت‌نام تازه با {descriptor.DisplayName} در این سایت غیرفعال است.");
        }

        return await RegisterAsync(info, descriptor, options, email, emailVerified, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ExternalSignInResult> LinkExistingAccountAsync(
        AppUser owner,
        ExternalLoginInfo info,
        ExternalLoginProviderDescriptor descriptor,
        ExternalAuthSettings options,
        bool emailVerified,
        CancellationToken cancellationToken)
    {
        // Inactive and locked-out owners get those messages even when the link itself would also
        // have been refused.
        if (!owner.IsActive)
        {
            return Failed("این حساب کاربری غیرفعال است. با پشتیبانی تماس بگیرید.");
        }
        if (await _userManager.IsLockedOutAsync(owner).ConfigureAwait(false))
        {
            return Failed("حساب کاربری به دلیل تلاش‌های ناموفق موقتاً قفل شده است.");
        }

        // Linking needs both the admin opt-in and a verified-email claim; a refusal is recorded
        // with the owner id and the provider scheme.
        if (!options.LinkByVerifiedEmail || !emailVerified)
        {
            await _activityLogger.LogAsync(
                "user.external_login.link_refused", "User", owner.Id.ToString(),
                $"provider={descriptor.Scheme}").ConfigureAwait(false);
            return Failed(
                "حسابی با این ایمیل از قبل وجود دارد. ابتدا با روش قبلی وارد شوید و سپس از صفحهٔ پروفایل، " +
                $"حساب {descriptor.DisplayName} را متصل کنید.");
        }

        // Only Identity error codes are logged, not descriptions.
        var result = await _userManager.AddLoginAsync(owner, info).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            _logger.LogWarning(
                "Linking {Provider} to user {UserId} failed: {Errors}",
                descriptor.Scheme,
                owner.Id,
                string.Join("; ", result.Errors.Select(static error => error.Code)));
            return Failed("اتصال حساب کامل نشد. دوباره تلاش کنید.");
        }

        // The provider vouched for the address, so the local account is marked confirmed, but only
        // after the link has succeeded.
        if (!owner.EmailConfirmed)
        {
            owner.EmailConfirmed = true;
            await _userManager.UpdateAsync(owner).ConfigureAwait(false);
        }

        await _activityLogger.LogAsync(
            "user.external_login.linked", "User", owner.Id.ToString(),
            $"provider={descriptor.Scheme}").ConfigureAwait(false);

        // Sent only after a successful link; failures inside are logged and do not undo the link.
        await NotifyLinkedAsync(owner, descriptor, cancellationToken).ConfigureAwait(false);

        // The link is already stored at this point, so a refusal here leaves the account linked
        // and uses a message that says so.
        if (!await _signInManager.CanSignInAsync(owner).ConfigureAwait(false))
        {
            return Failed("حساب متصل شد، اما ورود به آن در حال حاضر مجاز نیست.");
        }
        return new ExternalSignInResult(
            ExternalSignInOutcome.Linked,
            owner,
            null,
            NeedsProfileCompletion: !owner.ProfileCompletedOnUtc.HasValue);
    }

    private async Task<ExternalSignInResult> RegisterAsync(
        ExternalLoginInfo info,
        ExternalLoginProviderDescriptor descriptor,
        ExternalAuthSettings options,
        string email,
        bool emailVerified,
        CancellationToken cancellationToken)
    {
        var firstName = Normalize(info.Principal.FindFirstValue(ClaimTypes.GivenName));
        var lastName = Normalize(info.Principal.FindFirstValue(ClaimTypes.Surname));
        // Display name falls back from the Name claim, to given and family names joined, to the
        // email. Example: no Name claim, given name "A", no surname gives "A".
        var displayName = Normalize(info.Principal.FindFirstValue(ClaimTypes.Name)) ?? Join(firstName, lastName) ?? email;

        var user = new AppUser
        {
            UserName = await BuildUniqueUserNameAsync(email).ConfigureAwait(false),
            Email = email,
            EmailConfirmed = emailVerified,
            FirstName = firstName,
            LastName = lastName,
            DisplayName = displayName,
            RegistrationSource = descriptor.RegistrationSource,
            IsActive = true,
            RegistrationConfirmedOnUtc = DateTimeOffset.UtcNow
        };

        // This overload creates the user without a password, so the account starts out reachable
        // only through external logins.
        var createResult = await _userManager.CreateAsync(user).ConfigureAwait(false);
        if (!createResult.Succeeded)
        {
            _logger.LogWarning(
                "Creating a user from {Provider} failed: {Errors}",
                descriptor.Scheme,
                string.Join("; ", createResult.Errors.Select(static error => error.Code)));
            return Failed("ساخت حساب کاربری کامل نشد. دوباره تلاش کنید یا با پشتیبانی تماس بگیرید.");
        }

        var linkResult = await _userManager.AddLoginAsync(user, info).ConfigureAwait(false);
        if (!linkResult.Succeeded)
        {
            // Deleting the half-made user stops an unlinked account from holding this email;
            // otherwise the next attempt would take the email-match path instead of registering.
            await _userManager.DeleteAsync(user).ConfigureAwait(false);
            return Failed($"اتصال حساب {descriptor.DisplayName} کامل نشد. دوباره تلاش کنید.");
        }

        // The default role and the registration log entry come only after the login link exists.
        await _memberRoles.AssignDefaultRoleAsync(user, options.NewMemberRoleName, cancellationToken).ConfigureAwait(false);
        await _activityLogger.LogAsync(
            "user.registered", "User", user.Id.ToString(),
            $"source={descriptor.RegistrationSource}").ConfigureAwait(false);

        // A brand-new account has nothing to gauge, so the canonical lockout gate degrades to
        // "not locked". It still distinguishes the two refusals a user can actually hit here,
        // rather than collapsing them into one message.
        if (await _userManager.IsLockedOutAsync(user).ConfigureAwait(false))
        {
            return Failed("حساب کاربری به دلیل تلاش‌های ناموفق موقتاً قفل شده است.");
        }
        if (!await _signInManager.CanSignInAsync(user).ConfigureAwait(false))
        {
            return Failed("حساب ساخته شد، اما ورود به آن در حال حاضر مجاز نیست.");
        }
        // A new account always asks for profile completion.
        return new ExternalSignInResult(ExternalSignInOutcome.Registered, user, null, NeedsProfileCompletion: true);
    }

    private async Task<string> BuildUniqueUserNameAsync(string email)
    {
        if (await _userManager.FindByNameAsync(email).ConfigureAwait(false) is null)
        {
            return email;
        }

        // Never risk the create failing on a duplicate name.
        for (var attempt = 2; attempt <= 50; attempt++)
        {
            // Invariant culture keeps the attempt number's formatting independent of the server
            // locale.
            var candidate = string.Create(CultureInfo.InvariantCulture, $"{email}+{attempt}");
            if (await _userManager.FindByNameAsync(candidate).ConfigureAwait(false) is null)
            {
                return candidate;
            }
        }

        // The "N" format gives 32 hex digits without hyphens; this fallback is not checked against
        // existing names.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{email}+{Guid.CreateVersion7():N}");
    }

    private async Task NotifyLinkedAsync(
        AppUser user,
        ExternalLoginProviderDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        // An account without an address has nowhere to send the notice.
        if (string.IsNullOrWhiteSpace(user.Email))
        {
            return;
        }

        try
        {
            var branding = await _brandingProvider.GetAsync(cancellationToken).ConfigureAwait(false);
            // Values placed in the HTML body are encoded; the subject uses the raw values because
            // it is not HTML.
            var siteName = HtmlEncoder.Default.Encode(branding.SiteName);
            var provider = HtmlEncoder.Default.Encode(descriptor.DisplayName);
            var message = new EmailMessage(
                [user.Email],
                $"اتصال حساب {descriptor.DisplayName} به {branding.SiteName}",
                $"<p>حساب {provider} شما به حساب کاربری‌تان در {siteName} متصل شد و از این پس می‌توانید با آن وارد شوید.</p>" +
                "<p>اگر این کار را شما انجام نداده‌اید، بی‌درنگ گذرواژه خود را تغییر دهید و با پشتیبانی تماس بگیرید.</p>");
            await _emailSender.SendAsync(message, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller, while any other send failure is only logged.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sending the account-link notification failed.");
        }
    }

    private static bool IsEmailVerified(ClaimsPrincipal principal)
    {
        // Accept either spelling of the email-verified claim.
        var value = principal.FindFirstValue("urn:google:email_verified") ?? principal.FindFirstValue("email_verified");
        // Only the text "true", in any letter case, counts; a missing claim or any other value
        // means unverified.
        return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsEmailDomainAllowed(string email, ExternalAuthSettings options)
    {
        var allowed = options.ParseAllowedEmailDomains();
        // An empty allow-list permits every domain.
        if (allowed.Count == 0)
        {
            return true;
        }

        // The last '@' is used, and addresses with no '@' or nothing after it are rejected.
        var at = email.LastIndexOf('@');
        if (at < 0 || at == email.Length - 1)
        {
            return false;
        }

        var domain = email[(at + 1)..].ToLowerInvariant();
        return allowed.Contains(domain, StringComparer.Ordinal);
    }

    /// <summary>
    /// A failure carries no user and never requests profile completion.
    /// </summary>
    private static ExternalSignInResult Failed(string message) => new(ExternalSignInOutcome.Failed, null, message, false);

    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? Join(string? first, string? last)
    {
        // Example: both parts null gives " ", which trims to empty and returns null; "A" with a
        // null surname gives "A".
        var joined = $"{first} {last}".Trim();
        return joined.Length == 0 ? null : joined;
    }
}
