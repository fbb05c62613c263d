using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// The single authority for how an authentication attempt reaches <c>SignInAsync</c>.
/// </summary>
/// <remarks>
/// Every visitor-facing ceremony ends by establishing a session, and under two
/// factors that ending has two shapes: a complete sign-in, and a *staged* one
/// that Identity's post-2FA surface can later upgrade. Doing the staging inside
/// a controller instead would have left the JSON endpoint unable to produce it
/// at all. This is that shared path.
/// </remarks>
public interface ITwoFactorSignInCoordinator
{
    /// <summary>
    /// Finishes a sign-in that the caller has already proven.
    /// </summary>
    /// <param name="user">The account just validated; must not be locked.</param>
    /// <param name="rememberMe">Whether the visitor asked to stay signed in.</param>
    /// <param name="loginChannel">The channel recorded at sign-in for reporting.</param>
    /// <param name="returnUrl">
    /// Where the visitor was heading; kept so proof can resume rather than
    /// begin. Validated by its single consumer, never here.
    /// </param>
    /// <param name="authenticationMethod">
    /// How the caller proved the account, for the completed identity. Null for
    /// a primary that needs no second cookie.
    /// </param>
    System.Threading.Tasks.Task<CoordinatedSignInOutcome> SignInAfterPrimaryAsync(
        AppUser user,
        bool rememberMe,
        string loginChannel,
        string returnUrl,
        string authenticationMethod = null,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// The cookie from an unfinished flow, or <c>null</c> once there is none.
    /// </summary>
    System.Threading.Tasks.Task<TwoFactorPendingSignIn> GetPendingAsync();

    /// <summary>Finishes a session that was being enrolled when it ran out.</summary>
    /// <remarks>
    /// Unlike every other staged sign-in this one has not been proven — there is
    /// nothing to prove at that point — so only enrolment may claim it.
    /// </remarks>
    System.Threading.Tasks.Task CompleteEnrollmentSignInAsync(TwoFactorPendingSignIn pending);

    /// <summary>Re-issues the current session after a change to the proof.</summary>
    /// <remarks>
    /// Required rather than tidy: security-stamp validation would otherwise log
    /// the user out of the very action that changed their proof.
    /// </remarks>
    System.Threading.Tasks.Task ReissueCurrentSessionAsync(AppUser user, bool multiFactor);
}
