/*
 * Manages a user's authenticator-app (TOTP) two-factor state by combining a TOTP credential store
 * with ASP.NET Core Identity's UserManager. Status, coverage and enrollment-setup calls pass
 * straight through to the store. Confirming enrollment, replacing recovery codes, disabling and
 * unlocking each run inside a transaction begun on PlatformDbContext, and roll it back when a
 * UserManager step reports failure. Locked-out users are refused before any code is checked. Wrong
 * codes feed Identity's access-failed counter, so repeated mistakes can lock the account, and
 * accepted codes reset that counter.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Platform.Data;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

internal sealed class UserTwoFactorManager : IUserTwoFactorManager
{
    /// <summary>
    /// Used only to begin the transactions that wrap store and UserManager writes.
    /// </summary>
    private readonly PlatformDbContext db;
    private readonly TotpCredentialStore credentials;
    private readonly UserManager<AppUser> userManager;

    public UserTwoFactorManager(PlatformDbContext db, TotpCredentialStore credentials, UserManager<AppUser> userManager)
    {
        this.db = db;
        this.credentials = credentials;
        this.userManager = userManager;
    }

    public Task<TotpAccountStatus> GetStatusAsync(Guid userId, CancellationToken cancellationToken = default)
        => credentials.GetStatusAsync(userId, cancellationToken);

    public Task<TotpCoverage> GetCoverageAsync(CancellationToken cancellationToken = default)
        => credentials.GetCoverageAsync(cancellationToken);

    public Task<TotpEnrollment> BeginEnrollmentAsync(AppUser user, CancellationToken cancellationToken = default)
        => credentials.BeginEnrollmentAsync(user, cancellationToken);

    public Task<TotpEnrollment?> GetPendingEnrollmentAsync(AppUser user, CancellationToken cancellationToken = default)
        => credentials.GetPendingEnrollmentAsync(user, cancellationToken);

    public Task CancelPendingEnrollmentAsync(Guid userId, CancellationToken cancellationToken = default)
        => credentials.CancelPendingEnrollmentAsync(userId, cancellationToken);

    /// <summary>
    /// Returns the new recovery codes on success, and an empty code list on every non-success path.
    /// </summary>
    public async Task<TwoFactorManagementResult> ConfirmEnrollmentAsync(AppUser user, string code, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (await userManager.IsLockedOutAsync(user).ConfigureAwait(false))
            return TwoFactorManagementResult.Failed(TotpConfirmationFailure.Locked);

        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var confirmation = await credentials.ConfirmPendingEnrollmentAsync(user.Id, code, cancellationToken).ConfigureAwait(false);
            if (!confirmation.Succeeded)
            {
                // Failed confirmations commit instead of rolling back, so any changes the store
                // made while rejecting the code are kept. The failure is counted only after the
                // commit and only for InvalidCode, so other failure kinds do not move toward
                // lockout.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                if (confirmation.Failure == TotpConfirmationFailure.InvalidCode)
                    await CountIdentityFailureAsync(user).ConfigureAwait(false);
                return new TwoFactorManagementResult(confirmation.Failure, []);
            }

            // If the Identity flag cannot be set, rolling back undoes the store's confirmation, so
            // the credential does not end up confirmed while two-factor stays off.
            if (!(await userManager.SetTwoFactorEnabledAsync(user, true).ConfigureAwait(false)).Succeeded)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return TwoFactorManagementResult.Failed(TotpConfirmationFailure.StorageFailure);
            }

            // The result of this reset is ignored, unlike the security-stamp update below, which
            // can abort the whole confirmation.
            await userManager.ResetAccessFailedCountAsync(user).ConfigureAwait(false);
            // Changing the security stamp makes Identity reject sessions that were validated
            // against the old stamp.
            if (!(await userManager.UpdateSecurityStampAsync(user).ConfigureAwait(false)).Succeeded)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return TwoFactorManagementResult.Failed(TotpConfirmationFailure.StorageFailure);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new TwoFactorManagementResult(TotpConfirmationFailure.None, confirmation.RecoveryCodes);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Only concurrency conflicts are mapped to Conflict; any other exception propagates,
            // and the transaction is disposed without being committed.
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return TwoFactorManagementResult.Failed(TotpConfirmationFailure.Conflict);
        }
    }

    /// <summary>
    /// The recoveryCode flag chooses between the recovery-code check and the authenticator check;
    /// both go through the same lockout bookkeeping.
    /// </summary>
    public async Task<TotpVerificationResult> VerifyForStepUpAsync(AppUser user, string code, bool recoveryCode, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (await userManager.IsLockedOutAsync(user).ConfigureAwait(false)) return TotpVerificationResult.Locked;

        var result = recoveryCode
            ? await credentials.VerifyRecoveryCodeAsync(user.Id, code, cancellationToken).ConfigureAwait(false)
            : await credentials.VerifyAuthenticatorAsync(user.Id, code, cancellationToken).ConfigureAwait(false);

        if (result == TotpVerificationResult.Accepted)
        {
            await userManager.ResetAccessFailedCountAsync(user).ConfigureAwait(false);
        }
        else if (result == TotpVerificationResult.Invalid)
        {
            // Lockout is checked again after counting the failure so that the attempt that reaches
            // the limit reports Locked. For example, with an Identity lockout threshold of 5 and
            // four failures already recorded, a fifth invalid code returns Locked rather than
            // Invalid. Results other than Accepted and Invalid are returned unchanged, without
            // touching the counter.
            await CountIdentityFailureAsync(user).ConfigureAwait(false);
            if (await userManager.IsLockedOutAsync(user).ConfigureAwait(false))
                return TotpVerificationResult.Locked;
        }

        return result;
    }

    public async Task<TwoFactorManagementResult> RegenerateRecoveryCodesAsync(AppUser user, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);

        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A user without an enabled credential gets StorageFailure and no new codes.
            if (!await credentials.IsEnabledAsync(user.Id, cancellationToken).ConfigureAwait(false))
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return TwoFactorManagementResult.Failed(TotpConfirmationFailure.StorageFailure);
            }
            var codes = await credentials.ReplaceRecoveryCodesAsync(user.Id, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new TwoFactorManagementResult(TotpConfirmationFailure.None, codes);
        }
        catch (DbUpdateException)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return TwoFactorManagementResult.Failed(TotpConfirmationFailure.StorageFailure);
        }
    }

    public async Task<bool> DisableAsync(AppUser user, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The credential is deleted before the Identity flag is cleared. There is no catch here,
        // so an exception leaves the transaction uncommitted when it is disposed.
        await credentials.DeleteCredentialAsync(user.Id, cancellationToken).ConfigureAwait(false);
        if (!(await userManager.SetTwoFactorEnabledAsync(user, false).ConfigureAwait(false)).Succeeded)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return false;
        }
        if (!(await userManager.UpdateSecurityStampAsync(user).ConfigureAwait(false)).Succeeded)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return false;
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Resetting is the same as disabling, so the user has to enroll again from the start.
    /// </summary>
    public Task<bool> ResetAsync(AppUser user, CancellationToken cancellationToken = default)
        => DisableAsync(user, cancellationToken);

    public async Task<bool> UnlockAsync(AppUser user, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);

        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Because of short-circuit evaluation, the lockout end date is cleared only if the
            // failure-count reset succeeds. The store's own unlock runs only after both Identity
            // steps succeed.
            if (!(await userManager.ResetAccessFailedCountAsync(user).ConfigureAwait(false)).Succeeded
                || !(await userManager.SetLockoutEndDateAsync(user, null).ConfigureAwait(false)).Succeeded)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }
            await credentials.UnlockAsync(user.Id, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// The Succeeded value is discarded. Callers that care about the outcome check lockout again
    /// themselves.
    /// </summary>
    private async Task CountIdentityFailureAsync(AppUser user)
        => _ = (await userManager.AccessFailedAsync(user).ConfigureAwait(false)).Succeeded;
}
