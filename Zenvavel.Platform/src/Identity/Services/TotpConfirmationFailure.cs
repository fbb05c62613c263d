namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Why a confirmation produced nothing — kept apart so the flow can say *what to do*.
/// </summary>
/// <remarks>
/// Exactly one outcome carries meaning: a bad code says type it again. The rest
/// all mean the pending secret itself is finished and only a fresh enrollment can
/// help, and telling a user otherwise would have them returning to the first form
/// and wondering what their authenticator had to do with any of it.
/// </remarks>
public enum TotpConfirmationFailure
{
    /// <summary>
    /// The default value means there was no failure. Later members count up from 1 implicitly, so
    /// insert new ones only at the end.
    /// </summary>
    None = 0,

    /// <summary>
    /// Nothing has been started, or it had already been struck off.
    /// </summary>
    NotStarted,

    /// <summary>The enrollment aged out of its window before it was confirmed.</summary>
    Expired,

    /// <summary>The code did not match; the user may type it again.</summary>
    InvalidCode,

    /// <summary>The request was refused wholesale rather than one code at a time.</summary>
    Locked,

    /// <summary>The secret on record could not be read back as a secret.</summary>
    SecretUnavailable,

    /// <summary>
    /// Confirmation is no longer on offer, or proof changed in another tab.
    /// </summary>
    /// <remarks>
    /// A lost optimistic-concurrency race is not a storage fault and not retryable:
    /// resubmitting would prove nothing about the code and risk reporting a *win*
    /// over the user's own other tab.
    /// </remarks>
    Conflict,

    /// <summary>The write could not be completed.</summary>
    StorageFailure,
}
