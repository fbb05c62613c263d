namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// The closed set of answers code verification is allowed to give.
/// </summary>
/// <remarks>
/// Confirm handlers switch over these exhaustively rather than comparing
/// booleans, so the separate conditions that want separate handling — an account
/// locked until a time, or a secret that could not be read back at all —
/// cannot be dissolved into the one that merely says *no, try again*.
/// </remarks>
public enum TotpVerificationResult
{
    /// <summary>
    /// The numbers are explicit so stored or logged values keep their meaning. Handlers must switch
    /// over all five, not just test for Accepted.
    /// </summary>
    Accepted = 0,
    Invalid = 1,
    Locked = 2,
    NotEnabled = 3,
    SecretUnavailable = 4,
}
