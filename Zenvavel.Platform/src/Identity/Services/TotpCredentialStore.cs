/*
 * Manages each user's authenticator (TOTP) credential in the platform database: enrolling a
 * pending secret that expires, confirming it into the active secret with fresh recovery codes,
 * checking authenticator and recovery codes, and locking the account after repeated failures.
 * Secrets are stored only in protected form, keyed by the user id, and a failed unprotect is
 * reported as an unavailable secret rather than as a wrong code. Enrollment and confirmation
 * change tracked entities and then call SaveChanges, while counters, locks and deletions use
 * ExecuteUpdate or ExecuteDelete, which run in the database as soon as they are called.
 * Confirmation and both verification paths share RecordFailureAsync for counting failures and
 * setting locks.
 */
namespace Zenvavel.Platform.Features.Identity.Services;

using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;

/// <summary>
/// Holds no per-user state of its own; every call reads or writes the credential and recovery code
/// tables through the injected context.
/// </summary>
internal sealed class TotpCredentialStore(
    PlatformDbContext db,
    TotpSecretProtector protector,
    IClock clock,
    ISettingsService settings,
    IAdminBrandingProvider branding)
{
    /// <summary>
    /// The fifth failure in a row sets the lock, and the counter goes back to zero at that moment.
    /// </summary>
    public const int MaxFailedAttempts = 5;
    /// <summary>
    /// Measured from the time of the failure that triggered the lock.
    /// </summary>
    public static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Measured from the last BeginEnrollmentAsync call, since each call restarts the window.
    /// </summary>
    public static readonly TimeSpan PendingEnrollmentLifetime = TimeSpan.FromMinutes(10);

    private readonly PlatformDbContext db = db;
    private readonly TotpSecretProtector protector = protector;
    private readonly IClock clock = clock;
    private readonly ISettingsService settings = settings;
    private readonly IAdminBrandingProvider branding = branding;

    /// <summary>
    /// Reads only the needed columns, then reports TOTP as enabled only when both the enable time
    /// and the stored secret are present. A lock time is returned only while it is still in the
    /// future.
    /// </summary>
    public async Task<TotpAccountStatus> GetStatusAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var credential = await this.db.Set<UserTotpCredential>()
            .AsNoTracking()
            .Where(row => row.UserId == userId)
            .Select(row => new { row.SecretCipher, row.EnabledOnUtc, row.PendingSecretCipher, row.PendingExpiresOnUtc, row.LockedUntilUtc })
            .SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // Recovery codes are counted only for enabled credentials, so a user with nothing but a
        // pending enrollment reports zero and the second query is skipped.
        var remainingRecoveryCodes = credential?.EnabledOnUtc is null
            ? 0
            : await this.db.Set<UserTotpRecoveryCode>()
                .AsNoTracking()
                .CountAsync(code => code.UserId == userId && code.UsedOnUtc == null, cancellationToken)
                .ConfigureAwait(false);
        var now = this.clock.UtcNow;

        // Lifted comparisons with a null time yield false, so a missing row gives not enabled, no
        // active pending enrollment and no lock. The pending expiry is passed through even when it
        // has already passed.
        return new TotpAccountStatus(
            credential?.EnabledOnUtc is not null && credential.SecretCipher is not null,
            credential?.EnabledOnUtc,
            credential?.PendingSecretCipher is not null && credential.PendingExpiresOnUtc > now,
            credential?.PendingExpiresOnUtc,
            remainingRecoveryCodes,
            credential?.LockedUntilUtc > now ? credential.LockedUntilUtc : null);
    }

    /// <summary>
    /// Counts only credentials whose user is active, so the enabled count cannot exceed the active
    /// count.
    /// </summary>
    public async Task<TotpCoverage> GetCoverageAsync(CancellationToken cancellationToken = default)
    {
        var activeUsers = await this.db.Users
            .AsNoTracking()
            .CountAsync(user => user.IsActive, cancellationToken)
            .ConfigureAwait(false);
        var enabledUsers = await this.db.Set<UserTotpCredential>()
            .AsNoTracking()
            .CountAsync(
                credential => credential.EnabledOnUtc != null
                    && credential.SecretCipher != null
                    && this.db.Users.Any(user => user.Id == credential.UserId && user.IsActive),
                cancellationToken)
            .ConfigureAwait(false);
        return new TotpCoverage(activeUsers, enabledUsers);
    }

    /// <summary>
    /// Uses the same rule for being enabled as GetStatusAsync: an enable time and a stored secret.
    /// </summary>
    public Task<bool> IsEnabledAsync(Guid userId, CancellationToken cancellationToken = default)
        => this.db.Set<UserTotpCredential>()
            .AsNoTracking()
            .AnyAsync(
                credential => credential.UserId == userId
                    && credential.EnabledOnUtc != null
                    && credential.SecretCipher != null,
                cancellationToken);

    /// <summary>
    /// Creates the credential row if it is missing, otherwise reuses it. Any earlier pending secret
    /// is replaced and its expiry restarted, while an already enabled secret stays untouched until
    /// confirmation. The plain secret is returned to the caller; only its protected form is stored.
    /// </summary>
    public async Task<TotpEnrollment> BeginEnrollmentAsync(
        AppUser user,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        var now = this.clock.UtcNow;
        var expires = now.Add(PendingEnrollmentLifetime);
        var secret = Totp.CreateSecret();
        var credential = await this.db.Set<UserTotpCredential>()
            .SingleOrDefaultAsync(row => row.UserId == user.Id, cancellationToken)
            .ConfigureAwait(false);
        if (credential is null)
        {
            credential = new UserTotpCredential { UserId = user.Id };
            _ = this.db.Add(credential);
        }

        credential.PendingSecretCipher = this.protector.Protect(user.Id, secret);
        credential.PendingCreatedOnUtc = now;
        credential.PendingExpiresOnUtc = expires;
        // Saved before the label is built, so the pending secret is stored even if reading the
        // label settings fails.
        await this.db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        var (issuer, account) = await this.GetLabelAsync(user, cancellationToken).ConfigureAwait(false);
        return new TotpEnrollment(secret, Totp.BuildEnrollmentUri(issuer, account, secret), expires);
    }

    /// <summary>
    /// Returns null when there is no unexpired pending secret or when it cannot be unprotected.
    /// Otherwise it rebuilds the same secret and URI, so the enrollment can be shown again without
    /// starting over.
    /// </summary>
    public async Task<TotpEnrollment?> GetPendingEnrollmentAsync(
        AppUser user,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        var now = this.clock.UtcNow;
        var credential = await this.db.Set<UserTotpCredential>()
            .AsNoTracking()
            .Where(row => row.UserId == user.Id && row.PendingSecretCipher != null && row.PendingExpiresOnUtc > now)
            .Select(row => new { row.PendingSecretCipher, row.PendingExpiresOnUtc })
            .SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (credential is null)
        {
            return null;
        }

        // The query filter already required a non-null pending secret, which is why the
        // null-forgiving operator holds here.
        var secret = this.protector.Unprotect(user.Id, credential.PendingSecretCipher!);
        if (secret is null)
        {
            return null;
        }

        var (issuer, account) = await this.GetLabelAsync(user, cancellationToken).ConfigureAwait(false);
        return new TotpEnrollment(secret, Totp.BuildEnrollmentUri(issuer, account, secret), credential.PendingExpiresOnUtc!.Value);
    }

    /// <summary>
    /// Clears only the pending fields, so an enabled secret, counters and locks are kept; a user
    /// with no row is a no-op.
    /// </summary>
    public async Task CancelPendingEnrollmentAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        _ = await this.db.Set<UserTotpCredential>()
            .Where(credential => credential.UserId == userId)
            .ExecuteUpdateAsync(setters => setters
                    .SetProperty(credential => credential.PendingSecretCipher, (string?)null)
                    .SetProperty(credential => credential.PendingCreatedOnUtc, (DateTimeOffset?)null)
                    .SetProperty(credential => credential.PendingExpiresOnUtc, (DateTimeOffset?)null),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The checks run in this order: not started, locked, expired, secret unavailable, wrong code.
    /// Only a wrong code counts as a failure toward the lock.
    /// </summary>
    public async Task<TotpConfirmation> ConfirmPendingEnrollmentAsync(
        Guid userId,
        string code,
        CancellationToken cancellationToken = default)
    {
        var now = this.clock.UtcNow;
        var credential = await this.db.Set<UserTotpCredential>()
            .SingleOrDefaultAsync(row => row.UserId == userId, cancellationToken)
            .ConfigureAwait(false);
        if (credential?.PendingSecretCipher is null || credential.PendingExpiresOnUtc is null)
        {
            return TotpConfirmation.Failed(TotpConfirmationFailure.NotStarted);
        }

        // The lock is checked before expiry, so a locked user gets Locked even when the pending
        // secret has also expired.
        if (credential.LockedUntilUtc > now)
        {
            return TotpConfirmation.Failed(TotpConfirmationFailure.Locked);
        }

        // An expired pending secret is cleared and saved, so a later attempt reports NotStarted
        // rather than Expired.
        if (credential.PendingExpiresOnUtc <= now)
        {
            credential.PendingSecretCipher = null;
            credential.PendingCreatedOnUtc = null;
            credential.PendingExpiresOnUtc = null;
            await this.db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return TotpConfirmation.Failed(TotpConfirmationFailure.Expired);
        }

        var secret = this.protector.Unprotect(userId, credential.PendingSecretCipher);
        if (secret is null)
        {
            return TotpConfirmation.Failed(TotpConfirmationFailure.SecretUnavailable);
        }

        // On success the matched step becomes LastUsedTimeStep, which VerifyAuthenticatorAsync
        // later uses as its floor.
        if (!Totp.TryValidate(secret, code, 0, now, out var matchedStep))
        {
            // The failure is written straight to the database; the tracked credential is not saved
            // on this path.
            var locked = await this.RecordFailureAsync(userId, now, cancellationToken).ConfigureAwait(false);
            return TotpConfirmation.Failed(locked ? TotpConfirmationFailure.Locked : TotpConfirmationFailure.InvalidCode);
        }

        // Promotes the pending secret to the active one and clears the pending fields, the failure
        // count and any lock together.
        credential.SecretCipher = credential.PendingSecretCipher;
        credential.EnabledOnUtc = now;
        credential.LastUsedTimeStep = matchedStep;
        credential.LastVerifiedOnUtc = now;
        credential.PendingSecretCipher = null;
        credential.PendingCreatedOnUtc = null;
        credential.PendingExpiresOnUtc = null;
        credential.FailedAttemptCount = 0;
        credential.LockedUntilUtc = null;
        // The old recovery codes are deleted by this call right away, while the new codes and the
        // credential changes above are written together by the SaveChanges that follows.
        var recoveryCodes = await this.ReplaceRecoveryCodesCoreAsync(userId, now, cancellationToken).ConfigureAwait(false);
        await this.db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new TotpConfirmation(TotpConfirmationFailure.None, recoveryCodes);
    }

    /// <summary>
    /// Reads the credential without tracking, since any change is made by conditional database
    /// updates and never through the entity.
    /// </summary>
    public async Task<TotpVerificationResult> VerifyAuthenticatorAsync(
        Guid userId,
        string code,
        CancellationToken cancellationToken = default)
    {
        var now = this.clock.UtcNow;
        var credential = await this.db.Set<UserTotpCredential>()
            .AsNoTracking()
            .SingleOrDefaultAsync(row => row.UserId == userId, cancellationToken)
            .ConfigureAwait(false);
        if (credential?.EnabledOnUtc is null || credential.SecretCipher is null)
        {
            return TotpVerificationResult.NotEnabled;
        }

        if (credential.LockedUntilUtc > now)
        {
            return TotpVerificationResult.Locked;
        }

        var secret = this.protector.Unprotect(userId, credential.SecretCipher);
        if (secret is null)
        {
            return TotpVerificationResult.SecretUnavailable;
        }

        // Passing LastUsedTimeStep lets validation take the already used step into account.
        if (Totp.TryValidate(secret, code, credential.LastUsedTimeStep, now, out var matchedStep))
        {
            // This conditional update works as a compare-and-set: it succeeds only if the secret
            // is unchanged, the matched step is newer than the stored one and the row is not
            // locked. Example: stored step 100, matched 101, so the row becomes 101. A second
            // request with the same code then finds 101 < 101 false, updates zero rows and gets
            // Invalid without a recorded failure.
            var rowsAffected = await this.db.Set<UserTotpCredential>()
                .Where(row => row.UserId == userId
                    && row.EnabledOnUtc != null
                    && row.SecretCipher == credential.SecretCipher
                    && row.LastUsedTimeStep < matchedStep
                    && (row.LockedUntilUtc == null || row.LockedUntilUtc <= now))
                .ExecuteUpdateAsync(setters => setters
                        .SetProperty(row => row.LastUsedTimeStep, matchedStep)
                        .SetProperty(row => row.LastVerifiedOnUtc, now)
                        .SetProperty(row => row.FailedAttemptCount, 0)
                        .SetProperty(row => row.LockedUntilUtc, (DateTimeOffset?)null),
                    cancellationToken)
                .ConfigureAwait(false);
            return rowsAffected == 1 ? TotpVerificationResult.Accepted : TotpVerificationResult.Invalid;
        }

        // A code that fails validation counts toward the lock, and the result reports whether this
        // failure caused it.
        return await this.RecordFailureAsync(userId, now, cancellationToken).ConfigureAwait(false)
            ? TotpVerificationResult.Locked
            : TotpVerificationResult.Invalid;
    }

    /// <summary>
    /// Runs in a transaction so that clearing the lock and spending a code are committed together
    /// or not at all.
    /// </summary>
    public async Task<TotpVerificationResult> VerifyRecoveryCodeAsync(
        Guid userId,
        string code,
        CancellationToken cancellationToken = default)
    {
        var now = this.clock.UtcNow;
        // Uses the same normalization that ReplaceRecoveryCodesCoreAsync applies before
        // fingerprinting, so both sides compare equal forms.
        var normalized = RecoveryCodeFormat.Normalize(code);
        var transaction = await this.db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Serves as the gate and the reset in one step. It matches only an enabled, unlocked
            // credential, clears its failures and stamps the verification time. The result is a
            // row count despite the variable name.
            var credential = await this.db.Set<UserTotpCredential>()
                .Where(row => row.UserId == userId
                    && row.EnabledOnUtc != null
                    && row.SecretCipher != null
                    && (row.LockedUntilUtc == null || row.LockedUntilUtc <= now))
                .ExecuteUpdateAsync(setters => setters
                        .SetProperty(row => row.FailedAttemptCount, 0)
                        .SetProperty(row => row.LockedUntilUtc, (DateTimeOffset?)null)
                        .SetProperty(row => row.LastVerifiedOnUtc, now),
                    cancellationToken)
                .ConfigureAwait(false);
            // Zero rows means the credential is missing, not enabled or locked. The rollback
            // happens first, and a fresh read then tells these cases apart.
            if (credential == 0)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                var enabled = await this.db.Set<UserTotpCredential>()
                    .AsNoTracking()
                    .Where(row => row.UserId == userId)
                    .Select(row => new { row.EnabledOnUtc, row.SecretCipher, row.LockedUntilUtc })
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);
                // If the credential is enabled but the gate matched nothing, the only remaining
                // cause is an active lock.
                return enabled is { EnabledOnUtc: not null, SecretCipher: not null }
                    ? TotpVerificationResult.Locked
                    : TotpVerificationResult.NotEnabled;
            }

            // An input that normalizes to nothing skips the lookup and is counted as a failure.
            if (normalized.Length > 0)
            {
                var fingerprint = RecoveryCodeFormat.Fingerprint(normalized);
                // Marks only an unused code with a matching fingerprint, so a code already spent
                // updates no row and cannot be reused.
                var rowsAffected = await this.db.Set<UserTotpRecoveryCode>()
                    .Where(row => row.UserId == userId && row.CodeFingerprint == fingerprint && row.UsedOnUtc == null)
                    .ExecuteUpdateAsync(setters => setters.SetProperty(row => row.UsedOnUtc, now), cancellationToken)
                    .ConfigureAwait(false);
                if (rowsAffected == 1)
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return TotpVerificationResult.Accepted;
                }
            }

            // The rollback undoes the counter reset from the gate, so the failure below builds on
            // the count as it stood before.
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return await this.RecordFailureAsync(userId, now, cancellationToken).ConfigureAwait(false)
                ? TotpVerificationResult.Locked
                : TotpVerificationResult.Invalid;
        }
        finally
        {
            // Runs after commit, rollback or an exception; disposing an uncommitted transaction
            // rolls it back.
            await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns the number of deleted credential rows.
    /// </summary>
    public Task<int> DeleteCredentialAsync(Guid userId, CancellationToken cancellationToken = default)
        => this.db.Set<UserTotpCredential>()
            .Where(credential => credential.UserId == userId)
            .ExecuteDeleteAsync(cancellationToken);

    /// <summary>
    /// Clears the failure count and lock regardless of their current values; it does not touch
    /// secrets or recovery codes.
    /// </summary>
    public async Task UnlockAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        _ = await this.db.Set<UserTotpCredential>()
            .Where(credential => credential.UserId == userId)
            .ExecuteUpdateAsync(setters => setters
                    .SetProperty(credential => credential.FailedAttemptCount, 0)
                    .SetProperty(credential => credential.LockedUntilUtc, (DateTimeOffset?)null),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Issues a new batch without checking whether TOTP is enabled. The plain codes are returned
    /// once and only their fingerprints are stored.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReplaceRecoveryCodesAsync(
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        var codes = await this.ReplaceRecoveryCodesCoreAsync(userId, this.clock.UtcNow, cancellationToken).ConfigureAwait(false);
        await this.db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return codes;
    }

    /// <summary>
    /// Deletes all existing codes for the user at once and only stages the new rows, so the caller
    /// must call SaveChanges to write them.
    /// </summary>
    private async Task<IReadOnlyList<string>> ReplaceRecoveryCodesCoreAsync(
        Guid userId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        _ = await this.db.Set<UserTotpRecoveryCode>()
            .Where(code => code.UserId == userId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
        var codes = RecoveryCodeFormat.CreateBatch();
        foreach (var code in codes)
        {
            _ = this.db.Add(new UserTotpRecoveryCode
            {
                UserId = userId,
                CodeFingerprint = RecoveryCodeFormat.Fingerprint(RecoveryCodeFormat.Normalize(code)),
                CreatedOnUtc = now,
            });
        }

        return codes;
    }

    /// <summary>
    /// Increments the failure count in the database, so concurrent failures each count. An already
    /// locked row is left unchanged. Both setters read the values from before the update. Example:
    /// count 4 gives 4 + 1 &gt;= 5, so the lock is set to now plus 15 minutes and the count resets
    /// to 0; count 2 simply becomes 3. The returned value comes from a fresh read and is true
    /// whenever the row is locked after this call.
    /// </summary>
    private async Task<bool> RecordFailureAsync(Guid userId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var lockUntil = now.Add(LockDuration);
        _ = await this.db.Set<UserTotpCredential>()
            .Where(credential => credential.UserId == userId && (credential.LockedUntilUtc == null || credential.LockedUntilUtc <= now))
            .ExecuteUpdateAsync(setters => setters
                    .SetProperty(credential => credential.LockedUntilUtc,
                        credential => credential.FailedAttemptCount + 1 >= MaxFailedAttempts ? (DateTimeOffset?)lockUntil : null)
                    .SetProperty(credential => credential.FailedAttemptCount,
                        credential => credential.FailedAttemptCount + 1 >= MaxFailedAttempts
                            ? 0
                            : credential.FailedAttemptCount + 1),
                cancellationToken)
            .ConfigureAwait(false);
        return await this.db.Set<UserTotpCredential>()
            .AsNoTracking()
            .AnyAsync(credential => credential.UserId == userId && credential.LockedUntilUtc > now, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Issuer falls back from the two-factor setting to the site name to a fixed default, and the
    /// account falls back from user name to email to the user id, so neither is ever empty.
    /// </summary>
    private async Task<(string Issuer, string Account)> GetLabelAsync(AppUser user, CancellationToken cancellationToken)
    {
        var twoFactor = await this.settings.GetAsync<TwoFactorSettings>(cancellationToken).ConfigureAwait(false);
        var adminBranding = await this.branding.GetAsync(cancellationToken).ConfigureAwait(false);
        var issuer = CleanLabel(twoFactor.IssuerName, 64) ?? CleanLabel(adminBranding.SiteName, 64) ?? "Zenvavel";
        var account = CleanLabel(user.UserName, 128) ?? CleanLabel(user.Email, 128) ?? user.Id.ToString();
        return (issuer, account);
    }

    /// <summary>
    /// Trims whitespace, drops control characters and cuts the result to the maximum length,
    /// returning null when nothing is left. Example: "  Acme\tHR " becomes "Acme\tHR" after
    /// trimming, then "AcmeHR" once the tab is removed.
    /// </summary>
    private static string? CleanLabel(string? value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var cleaned = new string(value.Trim().Where(character => !char.IsControl(character)).ToArray());
        return cleaned.Length == 0 ? null : cleaned[..Math.Min(cleaned.Length, maximumLength)];
    }
}
