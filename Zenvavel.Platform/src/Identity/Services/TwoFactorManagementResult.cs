/*
 * Pairs a two-factor management outcome with its recovery codes; the factory builds failed results
 * with no codes.
 */
namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Result of management-side 2FA operations.
/// </summary>
public sealed record TwoFactorManagementResult(
    TotpConfirmationFailure Failure,
    IReadOnlyList<string> RecoveryCodes)
{
    /// <summary>
    /// Success depends only on Failure being None; the RecoveryCodes list plays no part.
    /// </summary>
    public bool Succeeded => Failure == TotpConfirmationFailure.None;

    /// <summary>
    /// Gives an empty list rather than null, so callers can enumerate RecoveryCodes on any result.
    /// </summary>
    public static TwoFactorManagementResult Failed(TotpConfirmationFailure failure)
    {
        return new TwoFactorManagementResult(failure, []);
    }
}
