using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>The self-service contract a user mutates their own proof through.</summary>
public interface IUserTwoFactorManager
{
    /// <summary>
    /// Takes only an id, unlike the mutating members, which need the loaded account.
    /// </summary>
    System.Threading.Tasks.Task<TotpAccountStatus> GetStatusAsync(System.Guid userId,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>What the site will accept, by name.</summary>
    System.Threading.Tasks.Task<TotpCoverage> GetCoverageAsync(
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Opens an enrollment without yet replacing the proof in force.</summary>
    System.Threading.Tasks.Task<TotpEnrollment> BeginEnrollmentAsync(AppUser user,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>The secret of a live, unexpired enrollment, or <c>null</c>.</summary>
    /// <remarks>
    /// Discards one that has aged out of its window — once, here, for every
    /// caller — so nothing needs to remember to check expiry.
    /// </remarks>
    System.Threading.Tasks.Task<TotpEnrollment> GetPendingEnrollmentAsync(AppUser user,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Abandons an open enrollment without disturbing the proof in force.
    /// </summary>
    System.Threading.Tasks.Task CancelPendingEnrollmentAsync(System.Guid userId,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Completes an enrollment, which is the moment its replacing occurs.</summary>
    System.Threading.Tasks.Task<TwoFactorManagementResult> ConfirmEnrollmentAsync(AppUser user,
        string code, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Verifies proof for a step-up decision without treating it as a sign-in.</summary>
    System.Threading.Tasks.Task<TotpVerificationResult> VerifyForStepUpAsync(AppUser user,
        string code, bool recoveryCode, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the management result rather than a bool, so a caller can tell why regeneration
    /// produced no codes.
    /// </summary>
    System.Threading.Tasks.Task<TwoFactorManagementResult> RegenerateRecoveryCodesAsync(AppUser user,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Turns proof off on the account's own behalf.</summary>
    System.Threading.Tasks.Task<bool> DisableAsync(AppUser user,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Removes one user's remembered-device trust without disabling sign-in.</summary>
    System.Threading.Tasks.Task<bool> ResetAsync(AppUser user,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Clears one user's failure ledger without exposing the internal record name.</summary>
    System.Threading.Tasks.Task<bool> UnlockAsync(AppUser user,
        System.Threading.CancellationToken cancellationToken = default);
}
