namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>Why a refresh exchange was refused.</summary>
/// <remarks>
/// One failure is one fact; the caller decides how loudly to say it. Keeping these apart is
/// not bookkeeping — replay of a rotated credential is the signal that a family must be
/// revoked, while an exhausted session is only something to report back to the client.
/// </remarks>
public enum RefreshTokenFailure
{
    /// <summary>
    /// As the first member, Unknown is the default value, so an unset failure reads as unknown
    /// rather than as a specific cause.
    /// </summary>
    Unknown,

    /// <summary>The presented credential had already been rotated once.</summary>
    Reused,

    /// <summary>
    /// Unlike Reused, a revoked credential says nothing about replay, so it must not trigger family
    /// revocation.
    /// </summary>
    Revoked,

    /// <summary>The account's security stamp changed after the credential was issued.</summary>
    StampChanged,

    /// <summary>
    /// These last two are meant for reporting to the client, not for revocation.
    /// </summary>
    SessionExpired,
    AccountUnavailable,
}
