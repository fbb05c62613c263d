namespace Zenvavel.Platform.Features.Identity.Api;

/// <summary>Stable API error codes for Api authentication.</summary>
public static class ApiAuthenticationErrorCodes
{
    /// <summary>
    /// Token refresh is disabled for the calling application.
    /// </summary>
    public const string RefreshDisabled = "refresh_disabled";

    // Two-factor outcomes.
    public const string TwoFactorRequired = "two_factor_required";
    /// <summary>
    /// Clients branch on these exact strings, so renaming one breaks every caller that checks for
    /// it. Add new codes rather than changing existing ones.
    /// </summary>
    public const string TwoFactorEnrollmentRequired = "two_factor_enrollment_required";
    public const string InvalidTwoFactorCode = "invalid_two_factor_code";
    public const string TwoFactorLocked = "two_factor_locked";

    /// <summary>The account could not be established because its proof could not be read.</summary>
    public const string TwoFactorUnavailable = "two_factor_unavailable";
}
