/*
 * Decides, once a first factor has succeeded, whether a login ends in a full session or waits for
 * a second factor or for enrollment. The waiting state lives in a short-lived cookie under the
 * two-factor user-id scheme: SignInAfterPrimaryAsync writes it through StorePendingAsync,
 * GetPendingAsync reads it back and revalidates the account and its security stamp, and
 * CompleteEnrollmentSignInAsync swaps it for the application cookie. Every application cookie gets
 * its claims from BuildApplicationClaims, whose timestamp HasRecentPrimaryAuthentication later
 * checks against the five-minute window.
 */
using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Settings.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>Immutable marker extracted from the dedicated two-factor principal.</summary>
public sealed record TwoFactorPendingSignIn(
    AppUser User,
    string ReturnUrl,
    string LoginChannel,
    string? AuthenticationMethod,
    bool RememberMe,
    bool EnrollmentRequired);

internal sealed class TwoFactorSignInCoordinator : ITwoFactorSignInCoordinator
{
    /// <summary>
    /// Serves as both the absolute lifetime of the pending cookie and the maximum age
    /// HasRecentPrimaryAuthentication accepts for the last primary sign-in.
    /// </summary>
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(5);
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly SignInManager<AppUser> _signInManager;
    private readonly UserManager<AppUser> _userManager;
    private readonly TotpCredentialStore _credentials;
    private readonly ISettingsService _settings;
    private readonly IClock _clock;

    public TwoFactorSignInCoordinator(
        IHttpContextAccessor contextAccessor,
        SignInManager<AppUser> signInManager,
        UserManager<AppUser> userManager,
        TotpCredentialStore credentials,
        ISettingsService settings,
        IClock clock)
    {
        _contextAccessor = contextAccessor;
        _signInManager = signInManager;
        _userManager = userManager;
        _credentials = credentials;
        _settings = settings;
        _clock = clock;
    }

    /// <summary>Creates the final session only when the user's effective policy permits it.</summary>
    public async Task<CoordinatedSignInOutcome> SignInAfterPrimaryAsync(
        AppUser user,
        bool rememberMe,
        string loginChannel,
        string returnUrl,
        string? authenticationMethod = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentException.ThrowIfNullOrWhiteSpace(loginChannel);
        ArgumentException.ThrowIfNullOrWhiteSpace(returnUrl);
        // The checks run in a fixed order. An enabled authenticator leads to code entry. A set
        // identity flag or a Required policy leads to enrollment. A single-factor session is
        // issued only when none of these applies.
        TotpAccountStatus credential = await _credentials.GetStatusAsync(user.Id, cancellationToken).ConfigureAwait(false);
        if (credential.IsEnabled)
        {
            // The final false marks this ticket as code entry rather than enrollment.
            // GetPendingAsync reads that back from the enrollment claim.
            await StorePendingAsync(user, rememberMe, loginChannel, returnUrl, authenticationMethod, false)
                .ConfigureAwait(false);
            return CoordinatedSignInOutcome.RequiresTwoFactor;
        }

        // A legacy identity flag without an active authenticator requires enrollment.
        if (user.TwoFactorEnabled)
        {
            await StorePendingAsync(user, rememberMe, loginChannel, returnUrl, authenticationMethod, true)
                .ConfigureAwait(false);
            return CoordinatedSignInOutcome.RequiresEnrollment;
        }

        TwoFactorSettings settings = await _settings.GetAsync<TwoFactorSettings>(cancellationToken).ConfigureAwait(false);
        // Enum.IsDefined rejects a value with no matching member, and such a value is handled like
        // Required, so the user goes to enrollment instead of straight into a session.
        if (settings.Policy == TwoFactorPolicyMode.Required || !Enum.IsDefined(settings.Policy))
        {
            await StorePendingAsync(user, rememberMe, loginChannel, returnUrl, authenticationMethod, true)
                .ConfigureAwait(false);
            return CoordinatedSignInOutcome.RequiresEnrollment;
        }

        await IssueApplicationCookieAsync(
            user,
            rememberMe,
            loginChannel,
            authenticationMethod,
            multiFactor: false).ConfigureAwait(false);
        return CoordinatedSignInOutcome.SignedIn;
    }

    /// <summary>Reconstructs and revalidates the pending account; stale tickets are rejected.</summary>
    public async Task<TwoFactorPendingSignIn?> GetPendingAsync()
    {
        HttpContext context = GetContext();
        // Only the pending cookie is read here. An absent or expired one yields no principal, so
        // the method returns null.
        AuthenticateResult ticket = await context.AuthenticateAsync(IdentityConstants.TwoFactorUserIdScheme)
            .ConfigureAwait(false);
        if (!ticket.Succeeded || ticket.Principal is null)
        {
            return null;
        }

        // StorePendingAsync puts the user id, not a display name, into the Name claim, which is
        // why it is looked up by id.
        string? userId = ticket.Principal.FindFirstValue(ClaimTypes.Name);
        AppUser? user = string.IsNullOrWhiteSpace(userId) ? null : await _userManager.FindByIdAsync(userId)
            .ConfigureAwait(false);
        if (user is null || !user.IsActive || await _userManager.IsLockedOutAsync(user).ConfigureAwait(false)
            || !await _signInManager.CanSignInAsync(user).ConfigureAwait(false))
        {
            // Dropping the pending cookie means an inactive, locked-out or sign-in-blocked account
            // cannot retry the second step with the same ticket.
            await context.SignOutAsync(IdentityConstants.TwoFactorUserIdScheme).ConfigureAwait(false);
            return null;
        }

        // This invalidates all pending first factors if a password or account state changes mid-flow.
        string? presentedStamp = ticket.Principal.FindFirstValue(_userManager.Options.ClaimsIdentity.SecurityStampClaimType);
        string currentStamp = await _userManager.GetSecurityStampAsync(user).ConfigureAwait(false);
        // The comparison is ordinal. A ticket without a stamp claim yields null, which never
        // equals a stamp string, so such a ticket is rejected.
        if (!string.Equals(presentedStamp, currentStamp, StringComparison.Ordinal))
        {
            await context.SignOutAsync(IdentityConstants.TwoFactorUserIdScheme).ConfigureAwait(false);
            return null;
        }

        // The stored URL goes through the same local-path rule again on read; a missing claim
        // yields the admin root.
        string returnUrl = SafeLocalReturnUrl(ticket.Principal.FindFirstValue("zenvavel:return_url"));
        string channel = ticket.Principal.FindFirstValue("zenvavel:login_channel") ?? "unknown";
        string? method = ticket.Principal.FindFirstValue(ClaimTypes.AuthenticationMethod);
        // StorePendingAsync writes bool.ToString output, "True" or "False". A missing or different
        // value reads as false, which turns off both persistence and enrollment.
        bool remember = string.Equals(ticket.Principal.FindFirstValue("zenvavel:remember_me"), bool.TrueString,
            StringComparison.OrdinalIgnoreCase);
        bool enrollment = string.Equals(ticket.Principal.FindFirstValue("zenvavel:two_factor_enrollment_required"),
            bool.TrueString, StringComparison.OrdinalIgnoreCase);
        return new TwoFactorPendingSignIn(user, returnUrl, channel, method, remember, enrollment);
    }

    /// <summary>Completes the pending sign-in after enrollment as a multi-factor session.</summary>
    public async Task CompleteEnrollmentSignInAsync(TwoFactorPendingSignIn pending)
    {
        ArgumentNullException.ThrowIfNull(pending);
        // Removing the pending cookie first stops the enrollment ticket from being reused, and the
        // new session carries amr "mfa".
        await GetContext().SignOutAsync(IdentityConstants.TwoFactorUserIdScheme).ConfigureAwait(false);
        await IssueApplicationCookieAsync(
            pending.User,
            pending.RememberMe,
            pending.LoginChannel,
            pending.AuthenticationMethod,
            multiFactor: true).ConfigureAwait(false);
    }

    /// <summary>Refreshes the current application claims, keeping the session's authentication properties.</summary>
    public async Task ReissueCurrentSessionAsync(AppUser user, bool multiFactor)
    {
        ArgumentNullException.ThrowIfNull(user);
        AuthenticateResult current = await GetContext().AuthenticateAsync(IdentityConstants.ApplicationScheme)
            .ConfigureAwait(false);
        // When the request has no application ticket, Properties is null and a non-persistent
        // session is used; otherwise the current properties, such as persistence, are reused.
        var properties = current.Properties ?? new AuthenticationProperties { IsPersistent = false };
        string channel = current.Principal?.FindFirstValue("zenvavel:login_channel") ?? "session";
        string? method = current.Principal?.FindFirstValue(ClaimTypes.AuthenticationMethod);
        // The claims are rebuilt rather than copied. The primary-authentication timestamp
        // therefore resets to now, and only the channel and method claims survive from the old
        // principal.
        IReadOnlyList<Claim> carriedClaims = BuildApplicationClaims(channel, method, multiFactor);
        await _signInManager.SignInWithClaimsAsync(user, properties, carriedClaims).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses the Unix-seconds claim written by BuildApplicationClaims. NumberStyles.None rejects
    /// signs, whitespace and separators, so a missing or malformed value returns false. Example: a
    /// claim of 1000 with now at 1300 is 300 seconds, exactly five minutes, so the result is true;
    /// at 1301 it is false.
    /// </summary>
    public static bool HasRecentPrimaryAuthentication(ClaimsPrincipal principal, DateTimeOffset now)
        => long.TryParse(
               principal.FindFirstValue("zenvavel:primary_authenticated_on"),
               NumberStyles.None,
               CultureInfo.InvariantCulture,
               out long unix)
           && now - DateTimeOffset.FromUnixTimeSeconds(unix) <= PendingLifetime;

    private async Task StorePendingAsync(
        AppUser user,
        bool rememberMe,
        string loginChannel,
        string returnUrl,
        string? authenticationMethod,
        bool enrollmentRequired)
    {
        HttpContext context = GetContext();
        // Any existing application session ends first, so until the second step or enrollment
        // finishes the user holds only the pending ticket.
        await context.SignOutAsync(IdentityConstants.ApplicationScheme).ConfigureAwait(false);
        var identity = new ClaimsIdentity(IdentityConstants.TwoFactorUserIdScheme);
        identity.AddClaim(new Claim(ClaimTypes.Name, await _userManager.GetUserIdAsync(user).ConfigureAwait(false)));
        // The stamp captured here is compared in GetPendingAsync, which is how a password or
        // account change voids the ticket.
        identity.AddClaim(new Claim(_userManager.Options.ClaimsIdentity.SecurityStampClaimType,
            await _userManager.GetSecurityStampAsync(user).ConfigureAwait(false)));
        identity.AddClaim(new Claim("zenvavel:login_channel", loginChannel));
        identity.AddClaim(new Claim("zenvavel:return_url", SafeLocalReturnUrl(returnUrl)));
        identity.AddClaim(new Claim("zenvavel:remember_me", rememberMe.ToString(CultureInfo.InvariantCulture)));
        identity.AddClaim(new Claim("zenvavel:two_factor_enrollment_required",
            enrollmentRequired.ToString(CultureInfo.InvariantCulture)));
        if (!string.IsNullOrWhiteSpace(authenticationMethod))
        {
            identity.AddClaim(new Claim(ClaimTypes.AuthenticationMethod, authenticationMethod));
        }

        // AllowRefresh false keeps the five-minute expiry from sliding. IsPersistent false ties
        // the pending cookie to the browser session.
        await context.SignInAsync(
            IdentityConstants.TwoFactorUserIdScheme,
            new ClaimsPrincipal(identity),
            new AuthenticationProperties
            {
                AllowRefresh = false,
                ExpiresUtc = _clock.UtcNow.Add(PendingLifetime),
                IsPersistent = false
            }).ConfigureAwait(false);
    }

    private async Task IssueApplicationCookieAsync(
        AppUser user,
        bool rememberMe,
        string loginChannel,
        string? authenticationMethod,
        bool multiFactor)
    {
        await GetContext().SignOutAsync(IdentityConstants.TwoFactorUserIdScheme).ConfigureAwait(false);
        IReadOnlyList<Claim> claims = BuildApplicationClaims(loginChannel, authenticationMethod, multiFactor);
        // SignInWithClaimsAsync builds the user's normal principal and appends these extra claims.
        // rememberMe chooses between a persistent cookie and a session cookie.
        await _signInManager.SignInWithClaimsAsync(user, rememberMe, claims).ConfigureAwait(false);
    }

    private IReadOnlyList<Claim> BuildApplicationClaims(
        string loginChannel,
        string? authenticationMethod,
        bool multiFactor)
    {
        // The amr value is "mfa" after a completed second factor and is otherwise derived from the
        // channel. The timestamp is written as invariant-culture Unix seconds so that
        // HasRecentPrimaryAuthentication can parse it back.
        var claims = new List<Claim>
        {
            new("zenvavel:login_channel", loginChannel),
            new("zenvavel:primary_authenticated_on", _clock.UtcNow.ToUnixTimeSeconds()
                .ToString(CultureInfo.InvariantCulture)),
            new("amr", multiFactor ? "mfa" : PrimaryMethod(loginChannel))
        };
        if (!string.IsNullOrWhiteSpace(authenticationMethod))
        {
            claims.Add(new Claim(ClaimTypes.AuthenticationMethod, authenticationMethod));
        }

        return claims;
    }

    private HttpContext GetContext() => _contextAccessor.HttpContext
        ?? throw new InvalidOperationException("Two-factor sign-in requires an active HTTP request.");

    /// <summary>
    /// Matches are ordinal. "one-time-code" gives otp, any channel starting with "external:" gives
    /// federated, and every other channel gives pwd.
    /// </summary>
    private static string PrimaryMethod(string channel)
        => string.Equals(channel, "one-time-code", StringComparison.Ordinal) ? "otp"
            : channel.StartsWith("external:", StringComparison.Ordinal) ? "federated"
            : "pwd";

    private string SafeLocalReturnUrl(string? returnUrl)
    {
        if (string.IsNullOrWhiteSpace(returnUrl))
        {
            // Blank input falls back to the admin root under the app's path base: with PathBase
            // "/app" the result is "/app/admin".
            return GetContext().Request.PathBase.Add("/admin").Value!;
        }

        // Accepts "/" and rooted paths such as "/orders/7", but not "//host" or "/\host", which
        // browsers treat as links to another host.
        if (returnUrl[0] is '/' && (returnUrl.Length == 1 || returnUrl[1] is not '/' and not '\\'))
        {
            return returnUrl;
        }

        // App-relative "~/" paths are returned unchanged, except "~//host" and "~/\host", which
        // become the same links to another host once "~" is resolved; anything else, including
        // absolute URLs, falls back to the admin root.
        if (returnUrl is ['~', '/', ..] && (returnUrl.Length == 2 || returnUrl[2] is not '/' and not '\\'))
        {
            return returnUrl;
        }

        return GetContext().Request.PathBase.Add("/admin").Value!;
    }
}
