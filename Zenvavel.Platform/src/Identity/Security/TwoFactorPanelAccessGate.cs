/*
 * Decides, once per request, whether an authenticated principal may go on. The user must exist, be
 * active and carry the current security stamp. On panel paths under /admin or /my, the principal
 * must also hold an mfa amr claim when an authenticator is set up, two-factor is on for the
 * account, or the policy requires it. TwoFactorEnforcementFilter runs the gate for MVC actions,
 * and TwoFactorAuthorizationResultHandler reuses its cached result when authorization forbids a
 * request; both then clear the Identity cookies and redirect to the admin login. The task and the
 * decision are shared through HttpContext.Items.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Localization;
using Zenvavel.Platform.Features.Identity.Api;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Services;
using System.Security.Claims;

namespace Zenvavel.Platform.Features.Identity.Security;

/// <summary>
/// Checks per request that the session's security stamp is still current and, for panel
/// requests, that a second factor was used wherever the account or the policy requires one.
/// </summary>
internal sealed class TwoFactorPanelAccessGate
{
    /// <summary>
    /// Private object instances serve as Items keys so that no string key can collide with them;
    /// one holds the running task and the other the finished decision.
    /// </summary>
    private static readonly object EvaluationTaskKey = new();
    private static readonly object EvaluationResultKey = new();

    private IHttpContextAccessor _contextAccessor;
    private UserManager<AppUser> _userManager;
    private TotpCredentialStore _credentials;
    private ISettingsService _settings;

    public TwoFactorPanelAccessGate(
        IHttpContextAccessor contextAccessor,
        UserManager<AppUser> userManager,
        TotpCredentialStore credentials,
        ISettingsService settings)
    {
        _contextAccessor = contextAccessor;
        _userManager = userManager;
        _credentials = credentials;
        _settings = settings;
    }

    public async Task<TwoFactorAccessDecision> EvaluateAsync(
        ClaimsPrincipal principal,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(principal);

        var context = _contextAccessor.HttpContext;
        if (context is null)
        {
            // With no request to cache on, the call is treated as an invalid session.
            return new TwoFactorAccessDecision(TwoFactorAccessDenial.InvalidSession);
        }

        // A second call on the same request awaits the task from the first call, so the lookups
        // run only once. The first caller's cancellation token governs that shared work.
        if (context.Items.TryGetValue(EvaluationTaskKey, out var existing)
            && existing is Task<TwoFactorAccessDecision> existingTask)
        {
            return await existingTask.ConfigureAwait(false);
        }

        var evaluation = EvaluateCoreAsync(context, principal, cancellationToken);
        // The task is stored before it is awaited, so callers that arrive while it is still
        // running find it and do not start a second evaluation.
        context.Items[EvaluationTaskKey] = evaluation;

        var decision = await evaluation.ConfigureAwait(false);
        // Only the finished decision goes under this key, and TryGetCachedDenial reads nothing
        // else.
        context.Items[EvaluationResultKey] = decision;

        return decision;
    }

    public static bool TryGetCachedDenial(HttpContext context, out TwoFactorAccessDenial denial)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Returns false both when no evaluation has finished on this request and when the
        // evaluation allowed access.
        if (context.Items.TryGetValue(EvaluationResultKey, out var value) && value is TwoFactorAccessDecision decision && !decision.IsAllowed)
        {
            denial = decision.Denial;
            return true;
        }

        denial = TwoFactorAccessDenial.None;
        return false;
    }

    public static bool IsProtectedPanelRequest(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!IsPanelPath(context, context.Request.Path))
        {
            return false;
        }

        // With no endpoint the metadata is null and both null checks pass, so an unmatched panel
        // path counts as protected.
        var metadata = context.GetEndpoint()?.Metadata;
        return metadata?.GetMetadata<Microsoft.AspNetCore.Authorization.IAllowAnonymous>() is null
            && metadata?.GetMetadata<AllowWithoutTwoFactorAttribute>() is null;
    }

    private async Task<TwoFactorAccessDecision> EvaluateCoreAsync(
        HttpContext context,
        ClaimsPrincipal principal,
        CancellationToken cancellationToken)
    {
        // The session checks come first and apply to every evaluated request, panel or not; any
        // failure here gives InvalidSession, not MultiFactorRequired.
        if (principal.Identity?.IsAuthenticated != true)
        {
            return new TwoFactorAccessDecision(TwoFactorAccessDenial.InvalidSession);
        }

        var userId = _userManager.GetUserId(principal);
        var user = string.IsNullOrWhiteSpace(userId)
            ? null
            : await _userManager.FindByIdAsync(userId).ConfigureAwait(false);

        // A missing id claim, an unknown id and a deactivated account all end here.
        if (user?.IsActive != true)
        {
            return new TwoFactorAccessDecision(TwoFactorAccessDenial.InvalidSession);
        }

        var currentStamp = await _userManager.GetSecurityStampAsync(user).ConfigureAwait(false);
        if (!HasLiveSessionAssurance(principal, currentStamp))
        {
            return new TwoFactorAccessDecision(TwoFactorAccessDenial.InvalidSession);
        }

        // From here on, only panel requests without an anonymous or AllowWithoutTwoFactor marker
        // need a second factor.
        if (!IsProtectedPanelRequest(context))
        {
            return TwoFactorAccessDecision.Allowed;
        }

        var hasAuthenticator = await _credentials.IsEnabledAsync(user.Id, cancellationToken).ConfigureAwait(false);
        var policy = await _settings.GetAsync<TwoFactorSettings>(cancellationToken).ConfigureAwait(false);
        // Any policy value other than the three named ones is treated as Required.
        var requiredForRole = policy.Policy switch
        {
            TwoFactorPolicyMode.Disabled => false,
            TwoFactorPolicyMode.Optional => false,
            TwoFactorPolicyMode.Required => true,
            _ => true
        };

        // Do not create an enrolment dependency from an access gate. An account with
        // neither setup state nor a mandatory policy remains single-factor and is allowed.
        if (!hasAuthenticator && !user.TwoFactorEnabled && !requiredForRole)
        {
            return TwoFactorAccessDecision.Allowed;
        }

        // Only an amr value of exactly "mfa" counts, compared case-sensitively; values such as
        // "MFA" or "pwd" do not satisfy it.
        var hasMfaClaim = principal.FindAll("amr")
            .Any(static claim => string.Equals(claim.Value, "mfa", StringComparison.Ordinal));

        return hasMfaClaim
            ? TwoFactorAccessDecision.Allowed
            : new TwoFactorAccessDecision(TwoFactorAccessDenial.MultiFactorRequired);
    }

    private bool HasLiveSessionAssurance(ClaimsPrincipal principal, string? currentStamp)
    {
        // A user with no stored stamp can never match, so the session is rejected.
        if (string.IsNullOrEmpty(currentStamp))
        {
            return false;
        }

        var stampClaimType = _userManager.Options.ClaimsIdentity.SecurityStampClaimType;
        var cookieStamp = principal.FindFirstValue(stampClaimType);
        // A cookie stamp, when present, decides on its own; the token claim is read only when the
        // cookie claim is absent or empty.
        if (!string.IsNullOrEmpty(cookieStamp))
        {
            return string.Equals(cookieStamp, currentStamp, StringComparison.Ordinal);
        }

        var tokenStamp = principal.FindFirstValue("zenvavel:security_stamp");
        return ApiTokenAssurance.MatchesSecurityStamp(tokenStamp, currentStamp);
    }

    private static bool IsPanelPath(HttpContext context, PathString path)
    {
        // /admin is matched on the raw path by whole segments and ignoring case: /Admin/users
        // matches, but /administrator does not.
        if (path.StartsWithSegments("/admin", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var cultureContext = context.RequestServices.GetService<ICultureContext>();
        // /my is matched after ContentCulturePaths strips any culture prefix; an empty remainder
        // is treated as the root path, which does not match.
        var logicalPath = ContentCulturePaths.StripCulturePrefix(path.Value ?? string.Empty, cultureContext);
        return new PathString(logicalPath.Length == 0 ? "/" : logicalPath).StartsWithSegments("/my", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Signs the user out and redirects to the administrative login when the gate
/// denies an authenticated panel request.
/// </summary>
internal sealed class TwoFactorEnforcementFilter : IAsyncAuthorizationFilter, IOrderedFilter
{
    private TwoFactorPanelAccessGate _accessGate;
    public TwoFactorEnforcementFilter(TwoFactorPanelAccessGate accessGate)
    {
        _accessGate = accessGate;
    }
    /// <summary>
    /// int.MinValue places this filter before every other ordered authorization filter, so a denied
    /// session is handled before they run.
    /// </summary>
    public int Order => int.MinValue;

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var httpContext = context.HttpContext;
        // Anonymous and non-panel requests go on to the normal pipeline without consulting the
        // gate here.
        if (!TwoFactorPanelAccessGate.IsProtectedPanelRequest(httpContext)
            || httpContext.User.Identity?.IsAuthenticated != true)
        {
            return;
        }

        var decision = await _accessGate
            .EvaluateAsync(httpContext.User, httpContext.RequestAborted)
            .ConfigureAwait(false);
        if (decision.IsAllowed)
        {
            return;
        }
        // Setting Result stops the pipeline before the action runs, and the cleared cookies are
        // sent with the redirect.
        await TwoFactorSessionRedirect.SignOutAsync(httpContext).ConfigureAwait(false);
        context.Result = new Microsoft.AspNetCore.Mvc.RedirectResult(TwoFactorSessionRedirect.BuildLoginUrl(httpContext.Request));
    }
}

/// <summary>
/// When authorization forbids a panel request that the gate has denied, clears the
/// identity cookies and redirects to the administrative login; otherwise falls back
/// to the default handling.
/// </summary>
internal sealed class TwoFactorAuthorizationResultHandler : IAuthorizationMiddlewareResultHandler
{
    /// <summary>
    /// The framework's default handler, used for every case this class does not take over.
    /// </summary>
    private readonly Microsoft.AspNetCore.Authorization.Policy.AuthorizationMiddlewareResultHandler _fallback = new();

    public async Task HandleAsync(
        RequestDelegate next,
        HttpContext context,
        AuthorizationPolicy policy,
        Microsoft.AspNetCore.Authorization.Policy.PolicyAuthorizationResult authorizeResult)
    {
        ArgumentNullException.ThrowIfNull(next);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(authorizeResult);

        // All three conditions must hold: a forbid without a cached denial, or a denial on a
        // non-panel request, goes to the default handling. The denial exists only if EvaluateAsync
        // finished earlier in this request.
        if (authorizeResult.Forbidden
            && TwoFactorPanelAccessGate.IsProtectedPanelRequest(context)
            && TwoFactorPanelAccessGate.TryGetCachedDenial(context, out _))
        {
            await TwoFactorSessionRedirect.SignOutAsync(context).ConfigureAwait(false);
            context.Response.Redirect(TwoFactorSessionRedirect.BuildLoginUrl(context.Request));
            // Returning here skips both the fallback and next, so the redirect is the whole
            // response.
            return;
        }

        await _fallback.HandleAsync(next, context, policy, authorizeResult).ConfigureAwait(false);
    }
}

internal static class TwoFactorSessionRedirect
{
    public static async Task SignOutAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Clears the application cookie together with the two-factor user, external and
        // remember-me cookies, so the browser is no longer remembered for two-factor and a new
        // sign-in starts from scratch.
        await context.SignOutAsync(IdentityConstants.ApplicationScheme).ConfigureAwait(false);
        await context.SignOutAsync(IdentityConstants.TwoFactorUserIdScheme).ConfigureAwait(false);
        await context.SignOutAsync(IdentityConstants.ExternalScheme).ConfigureAwait(false);
        await context.SignOutAsync(IdentityConstants.TwoFactorRememberMeScheme).ConfigureAwait(false);
    }

    public static string BuildLoginUrl(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // For PathBase "", Path "/admin/users" and QueryString "?page=2", the result is
        // /admin/account/login?returnUrl=%2Fadmin%2Fusers%3Fpage%3D2, because AddQueryString
        // encodes the value.
        var returnUrl = $"{request.PathBase}{request.Path}{request.QueryString}";
        return Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString($"{request.PathBase}/admin/account/login", "returnUrl", returnUrl);
    }
}
