namespace Zenvavel.Platform.Features.Identity.Security;

/// <summary>Why an authenticated request is being turned back before any shell renders.</summary>
internal enum TwoFactorAccessDenial
{
    /// <summary>The principal may render.</summary>
    None = 0,

    /// <summary>
    /// The sign-in or token is too old to trust.
    /// </summary>
    InvalidSession = 1,

    /// <summary>The account has proof on file but this session carries none.</summary>
    MultiFactorRequired = 2,
}
