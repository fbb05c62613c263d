namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// The short-lived promotion state between a completed primary factor and a
/// full cookie session.
/// </summary>
/// <remarks>
/// A staged cookie carries no principal and so never *signs a user in*, and
/// that is the whole defence for everything placed here.
/// </remarks>
internal static class TwoFactorClaimTypes
{
    // Deliberately matching Framework.Domain's own constants rather than
    // borrowing from that package — see TotpProviderNames.
    public const string AuthenticationMethodReference = "amr";
    /// <summary>
    /// These are short shared names. Changing either breaks agreement with the matching
    /// Framework.Domain constants.
    /// </summary>
    public const string MultiFactor = "mfa";

    /// <summary>
    /// When the primary factor was proven, in ISO 8601 round-trip form.
    /// </summary>
    /// <remarks>
    /// Carried rather than re-read from the user because the interval until
    /// promotion is the whole point of the constant. Re-reading would measure
    /// the time since enrolment and hold a visitor at the code prompt for as
    /// long as they existed.
    /// </remarks>
    public const string PrimaryAuthenticatedOn = "zenvavel:primary_authenticated_on";

    /// <summary>
    /// The channel the primary factor was proven through, carried so the
    /// completed sign-in records it.
    /// </summary>
    public const string LoginChannel = "zenvavel:login_channel";

    /// <summary>
    /// Where the visitor was heading, carried so resuming takes them there.
    /// </summary>
    public const string ReturnUrl = "zenvavel:return_url";

    /// <summary>
    /// Whether the visitor asked to be remembered, carried so being held for a
    /// code does not also cost them their persistence.
    /// </summary>
    public const string RememberMe = "zenvavel:remember_me";

    /// <summary>
    /// Marks a session created **only** so an account that never finished
    /// enrolling can reach the enrolment page, and promises nothing else.
    /// </summary>
    /// <remarks>
    /// The completed-sign-in resolver refuses to treat such a principal as a
    /// user at all, and the shared gate turns it back wherever a principal is read.
    /// </remarks>
    public const string EnrollmentRequired = "zenvavel:two_factor_enrollment_required";
}
