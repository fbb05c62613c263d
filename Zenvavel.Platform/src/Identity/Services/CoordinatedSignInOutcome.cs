namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// What became of an attempt that a caller alone would have seen a sign-in for.
/// </summary>
/// <remarks>
/// The caller cannot tell, from its own return value, whether the user is
/// signed in, waiting to prove themselves or waiting to enrol. Every branch
/// dispatched on <c>SignInResult.Succeeded</c> before proof existed; once a
/// password can be correct and the session still not be complete, that question
/// stops being answerable at the controller. It is answered once, here.
/// </remarks>
public enum CoordinatedSignInOutcome
{
    /// <summary>The caller may send the visitor where they were going.</summary>
    SignedIn = 0,

    /// <summary>A cookie now holds the visitor at one stage and nothing else.</summary>
    RequiresTwoFactor = 1,

    /// <summary>
    /// A cookie now holds enrolment and points at the enrolment page.
    /// </summary>
    /// <remarks>
    /// Resolves to a *redirect*, not a refusal, when the site offers browser
    /// enrolment; otherwise to <c>FeatureDisabled</c>. Both the JSON login and
    /// the external-login path already answer "sign-in incomplete" with a 202
    /// and a Location, so this is an existing convention being reused rather
    /// than a third one being invented.
    /// </remarks>
    RequiresEnrollment = 2,
}
