/*
 * Issues, looks up and checks SMS one-time codes, each stored as an OtpChallenge row holding a
 * salted SHA-256 hash rather than the code itself. RequestAsync checks settings and the number,
 * replays an earlier request with the same idempotency key, enforces an hourly cap and a resend
 * cooldown, then saves the row and sends the code, removing the row if sending fails.
 * FindActiveAsync reports the remaining lifetime and cooldown of a live challenge. VerifyAsync
 * compares hashes in fixed time and uses conditional bulk updates to count misses and to consume
 * the row. After a miss or a lost update, ResolveVerificationFailureAsync rereads the row to
 * choose the error.
 */
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;
using System.Security.Cryptography;
using System.Text;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// The service keeps no state of its own; every call reads OtpSettings and the clock afresh, so
/// setting changes apply to the next request.
/// </summary>
internal sealed class OneTimeCodeService(
    PlatformDbContext dbContext,
    ISettingsService settings,
    ISmsService sms,
    IClock clock,
    ILogger<OneTimeCodeService> logger)
    : Framework.Core.Security.IOneTimeCodeService
{
    /// <summary>
    /// Template passed to the SMS service, filled with the "code" and "minutes" parameters built in
    /// RequestAsync.
    /// </summary>
    private const string TemplateCode = "auth.otp";

    /// <summary>
    /// Forwards with no idempotency key, so each call is checked against the hourly cap and
    /// cooldown and may create a new challenge.
    /// </summary>
    public async Task<Result<Framework.Core.Security.OneTimeCodeIssued>> RequestAsync(
        string recipient,
        string purpose,
        string? ipAddress = null,
        CancellationToken cancellationToken = default)
    {
        return await RequestAsync(recipient, purpose, ipAddress, idempotencyKey: null, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<Result<Framework.Core.Security.OneTimeCodeIssued>> RequestAsync(
        string recipient,
        string purpose,
        string? ipAddress,
        string? idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        // When codes are disabled, this returns before any database or SMS work.
        var options = await settings.GetAsync<OtpSettings>(cancellationToken).ConfigureAwait(false);
        if (!options.IsEnabled)
        {
            return Result.Failure<Framework.Core.Security.OneTimeCodeIssued>(
                Framework.Core.Security.OneTimeCodeErrors.Disabled);
        }

        if (!SmsPhoneNumbers.TryNormalize(recipient, out var phone))
        {
            return Result.Failure<Framework.Core.Security.OneTimeCodeIssued>(
                Framework.Core.Security.OneTimeCodeErrors.InvalidNumber);
        }

        var now = clock.UtcNow;
        // The normalized international form is stored, rate-limited and sent to, so differently
        // written inputs for one number share the same limits.
        var key = phone.International;
        // A blank or whitespace key becomes null and turns replay off; longer keys are cut to 128
        // characters before lookup and storage.
        var retryKey = Truncate(idempotencyKey, 128);
        if (retryKey is not null)
        {
            // The lookup matches on the key alone, across every recipient and purpose.
            var sameRequest = await dbContext.Set<OtpChallenge>()
                .AsNoTracking()
                .FirstOrDefaultAsync(challenge => challenge.IdempotencyKey == retryKey, cancellationToken)
                .ConfigureAwait(false);
            if (sameRequest is not null)
            {
                // A reused key never sends a second SMS: it returns the original challenge if it
                // matches this recipient and purpose and is unexpired and unconsumed, and NotFound
                // otherwise, rather than issuing a new code under that key.
                return sameRequest.Recipient == key && sameRequest.Purpose == purpose
                    && sameRequest.ExpiresOnUtc > now && sameRequest.ConsumedOnUtc is null
                    ? Result.Success(Issued(sameRequest, options))
                    : Result.Failure<Framework.Core.Security.OneTimeCodeIssued>(
                        Framework.Core.Security.OneTimeCodeErrors.NotFound);
            }
        }

        // Creation times of this recipient's challenges for this purpose in the last hour, newest
        // first; consumed rows still count, and rows removed after a failed send do not.
        var recent = await dbContext.Set<OtpChallenge>().AsNoTracking()
            .Where(challenge => challenge.Recipient == key && challenge.Purpose == purpose && challenge.CreatedOnUtc >= now.AddHours(-1))
            .OrderByDescending(challenge => challenge.CreatedOnUtc)
            .Select(challenge => challenge.CreatedOnUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // With MaxRequestsPerHour 5, a sixth request within the hour fails here before the
        // cooldown is checked.
        if (recent.Count >= options.MaxRequestsPerHour)
        {
            return Result.Failure<Framework.Core.Security.OneTimeCodeIssued>(
                Framework.Core.Security.OneTimeCodeErrors.TooMany);
        }

        if (recent.Count > 0)
        {
            // recent[0] is the newest challenge. With a 60-second cooldown and the last code
            // created 45.2 seconds ago, 14.8 seconds remain and TooSoon reports 15.
            var remaining = recent[0].AddSeconds(options.ResendCooldownSeconds) - now;
            if (remaining > TimeSpan.Zero)
            {
                return Result.Failure<Framework.Core.Security.OneTimeCodeIssued>(
                    Framework.Core.Security.OneTimeCodeErrors.TooSoon((int)Math.Ceiling(remaining.TotalSeconds)));
            }
        }

        // The plain code exists only in memory and in the SMS text; the row keeps just its hash.
        var code = GenerateCode(options.CodeLength);
        // A fresh 16-byte random salt per challenge makes equal codes hash differently.
        var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var challenge = new OtpChallenge
        {
            Recipient = key,
            Purpose = purpose,
            Salt = salt,
            CodeHash = Hash(salt, code),
            CreatedOnUtc = now,
            ExpiresOnUtc = now.AddMinutes(options.LifetimeMinutes),
            IpAddress = ipAddress,
            IdempotencyKey = retryKey
        };
        // Saving before sending means the row, and the Id passed as RelatedId, exist before any
        // message can reach the recipient.
        dbContext.Set<OtpChallenge>().Add(challenge);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Digits in the message are converted by PersianDate.ToPersianDigits; VerifyAsync converts
        // them back to ASCII. The idempotency key also serves as the SMS dedupe key.
        var delivery = await sms.SendNowAsync(new SmsSendRequest
        {
            Recipients = [key],
            TemplateCode = TemplateCode,
            Parameters =
            [
                new SmsParameterValue("code", PersianDate.ToPersianDigits(code)),
                new SmsParameterValue("minutes", PersianDate.ToPersianDigits(options.LifetimeMinutes.ToString()))
            ],
            Priority = SmsPriority.High,
            BypassSuppression = true,
            RelatedType = "otp",
            RelatedId = challenge.Id.ToString(),
            DedupeKey = retryKey
        }, cancellationToken).ConfigureAwait(false);
        if (delivery.IsFailure)
        {
            // A code that was never delivered must not be usable by someone who knows
            // the recipient but did not request it.
            dbContext.Set<OtpChallenge>().Remove(challenge);
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            logger.LogWarning(
                "A one-time code for {Recipient} could not be sent: {Error}",
                SmsPhoneNumbers.Mask(key),
                delivery.Error.Message);
            return Result.Failure<Framework.Core.Security.OneTimeCodeIssued>(
                Framework.Core.Security.OneTimeCodeErrors.NotSent);
        }

        // A third save records the provider's message ID on the row that was tracked since Add.
        challenge.MessageId = delivery.Value.MessageId;
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success(Issued(challenge, options));
    }

    /// <summary>
    /// Returns null when codes are disabled, the ID is empty, a given recipient cannot be
    /// normalized, or no live row matches; without a recipient, any number is accepted.
    /// </summary>
    public async Task<Framework.Core.Security.OneTimeCodeState?> FindActiveAsync(
        Guid challengeId,
        string purpose,
        string? recipient = null,
        CancellationToken cancellationToken = default)
    {
        var options = await settings.GetAsync<OtpSettings>(cancellationToken).ConfigureAwait(false);
        if (!options.IsEnabled || challengeId == Guid.Empty)
        {
            return null;
        }

        var now = clock.UtcNow;
        // A row counts as live under the same rules VerifyAsync checks: unconsumed, unexpired and
        // with attempts below MaxAttempts.
        var query = dbContext.Set<OtpChallenge>().AsNoTracking()
            .Where(row => row.Id == challengeId
                && row.Purpose == purpose
                && row.ConsumedOnUtc == null
                && row.ExpiresOnUtc > now
                && row.Attempts < options.MaxAttempts);
        if (recipient is not null)
        {
            if (!SmsPhoneNumbers.TryNormalize(recipient, out var phone))
            {
                return null;
            }

            var key = phone.International;
            query = query.Where(row => row.Recipient == key);
        }

        var state = await query
            .Select(row => new { row.CreatedOnUtc, row.ExpiresOnUtc })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // Cooldown is counted from creation: with 60 seconds configured, a code created 20 seconds
        // ago gives 40, and one created 90 seconds ago gives 0.
        return state is null
            ? null
            : new Framework.Core.Security.OneTimeCodeState(
                challengeId,
                Seconds(state.ExpiresOnUtc - now),
                Seconds(state.CreatedOnUtc.AddSeconds(options.ResendCooldownSeconds) - now));
    }

    /// <summary>
    /// On success, returns the stored normalized recipient, so callers learn whose number was
    /// proven.
    /// </summary>
    public async Task<Result<string>> VerifyAsync(
        Guid challengeId,
        string code,
        string purpose,
        CancellationToken cancellationToken = default)
    {
        var options = await settings.GetAsync<OtpSettings>(cancellationToken).ConfigureAwait(false);
        if (!options.IsEnabled)
        {
            return Result.Failure<string>(Framework.Core.Security.OneTimeCodeErrors.Disabled);
        }

        // Loaded without tracking; every write below goes through ExecuteUpdateAsync, not
        // SaveChanges.
        var challenge = await dbContext.Set<OtpChallenge>().AsNoTracking()
            .FirstOrDefaultAsync(row => row.Id == challengeId, cancellationToken)
            .ConfigureAwait(false);
        if (challenge is null || challenge.Purpose != purpose || challenge.ConsumedOnUtc is not null)
        {
            return Result.Failure<string>(Framework.Core.Security.OneTimeCodeErrors.NotFound);
        }

        if (challenge.ExpiresOnUtc <= clock.UtcNow)
        {
            return Result.Failure<string>(Framework.Core.Security.OneTimeCodeErrors.Expired);
        }

        if (challenge.Attempts >= options.MaxAttempts)
        {
            return Result.Failure<string>(Framework.Core.Security.OneTimeCodeErrors.Exhausted);
        }

        // The keyboard may be in Persian or Arabic mode; both dialects are ASCII on
        // the wire. SMS and links already normalized digits before this matters.
        var candidate = PersianDate.ToAsciiDigits((code ?? string.Empty).Trim());
        // The candidate is hashed with the row's own salt, so only the hashes are compared, never
        // the stored code.
        if (!FixedTimeEquals(challenge.CodeHash, Hash(challenge.Salt, candidate)))
        {
            // Count the attempt atomically in the same statement as the comparison that
            // missed. Two workers racing on the last permitted code can otherwise both
            // read the same pre-increment value and both keep guessing.
            await dbContext.Set<OtpChallenge>()
                .Where(row => row.Id == challengeId
                    && row.Purpose == purpose
                    && row.ConsumedOnUtc == null
                    && row.ExpiresOnUtc > clock.UtcNow
                    && row.Attempts < options.MaxAttempts
                    && row.CodeHash == challenge.CodeHash
                    && row.Salt == challenge.Salt)
                .ExecuteUpdateAsync(
                    setters => setters.SetProperty(row => row.Attempts, row => row.Attempts + 1),
                    cancellationToken)
                .ConfigureAwait(false);
            // The row is reread after counting the miss. With MaxAttempts 5 and Attempts now 3,
            // this reports Incorrect(2); at 5, it reports Exhausted.
            var failure = await ResolveVerificationFailureAsync(
                    challengeId,
                    purpose,
                    options.MaxAttempts,
                    cancellationToken)
                .ConfigureAwait(false);
            return Result.Failure<string>(failure);
        }

        // Consume the row only while it is still the same live challenge. When another
        // request won the race, reporting success again would hide a spent code; the
        // follow-up state read below gives a precise outcome.
        var consumed = await dbContext.Set<OtpChallenge>()
            .Where(row => row.Id == challengeId
                && row.Purpose == purpose
                && row.ConsumedOnUtc == null
                && row.ExpiresOnUtc > clock.UtcNow
                && row.Attempts < options.MaxAttempts
                && row.CodeHash == challenge.CodeHash
                && row.Salt == challenge.Salt)
            .ExecuteUpdateAsync(
                setters => setters.SetProperty(row => row.ConsumedOnUtc, clock.UtcNow),
                cancellationToken)
            .ConfigureAwait(false);
        // Zero rows updated means the row changed after it was read: it was consumed, expired, ran
        // out of attempts, or its hash or salt differ. The reread names which of these applies.
        if (consumed != 1)
        {
            var failure = await ResolveVerificationFailureAsync(
                    challengeId,
                    purpose,
                    options.MaxAttempts,
                    cancellationToken)
                .ConfigureAwait(false);
            return Result.Failure<string>(failure);
        }

        return Result.Success(challenge.Recipient);
    }

    /// <summary>
    /// Checks run in order: a missing or consumed row gives NotFound, then expiry gives Expired,
    /// then the attempt count decides between Exhausted and Incorrect.
    /// </summary>
    private async Task<Error> ResolveVerificationFailureAsync(
        Guid challengeId,
        string purpose,
        int maximumAttempts,
        CancellationToken cancellationToken)
    {
        var current = await dbContext.Set<OtpChallenge>()
            .AsNoTracking()
            .Where(row => row.Id == challengeId && row.Purpose == purpose)
            .Select(row => new { row.ConsumedOnUtc, row.ExpiresOnUtc, row.Attempts })
            .SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (current is null || current.ConsumedOnUtc is not null)
        {
            return Framework.Core.Security.OneTimeCodeErrors.NotFound;
        }

        if (current.ExpiresOnUtc <= clock.UtcNow)
        {
            return Framework.Core.Security.OneTimeCodeErrors.Expired;
        }

        // Math.Max keeps the count at zero if Attempts ever exceeds the maximum, so a negative
        // number never reaches Incorrect.
        var remaining = Math.Max(maximumAttempts - current.Attempts, 0);
        return remaining == 0
            ? Framework.Core.Security.OneTimeCodeErrors.Exhausted
            : Framework.Core.Security.OneTimeCodeErrors.Incorrect(remaining);
    }

    /// <summary>
    /// The first digit is 1–9, so the code never starts with zero; a length of 6 yields
    /// 100000–999999, which is 900,000 possibilities. A length of 0 throws when digits[0] is set.
    /// </summary>
    private static string GenerateCode(int length)
    {
        var digits = new char[length];
        digits[0] = (char)('1' + RandomNumberGenerator.GetInt32(9));
        for (var index = 1; index < length; index++)
        {
            digits[index] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        }

        return new string(digits);
    }

    /// <summary>
    /// Clamps negative spans to 0 and rounds partial seconds up, so 0.2 seconds reports as 1.
    /// </summary>
    private static int Seconds(TimeSpan remaining) =>
        remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalSeconds);

    /// <summary>
    /// The earliest resend time is creation time plus the cooldown, and the recipient is returned
    /// only in masked form.
    /// </summary>
    private static Framework.Core.Security.OneTimeCodeIssued Issued(
        OtpChallenge challenge,
        OtpSettings options) =>
        new(
            challenge.Id,
            challenge.ExpiresOnUtc,
            challenge.CreatedOnUtc.AddSeconds(options.ResendCooldownSeconds),
            SmsPhoneNumbers.Mask(challenge.Recipient));

    /// <summary>
    /// Example: "  abc  " becomes "abc", a 200-character key keeps its first 128 characters, and
    /// null or whitespace returns null.
    /// </summary>
    private static string? Truncate(string? value, int max)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed)
            ? null
            : trimmed[..Math.Min(max, trimmed.Length)];
    }

    /// <summary>
    /// The salt string is prefixed to the code and the UTF-8 bytes are hashed with SHA-256, then
    /// Base64-encoded, so the same salt and code always give the same stored value.
    /// </summary>
    private static string Hash(string salt, string code) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(salt + code)));

    /// <summary>
    /// Compares the UTF-8 bytes of both Base64 strings. For equal lengths, timing does not depend
    /// on where they differ, and different lengths return false.
    /// </summary>
    private static bool FixedTimeEquals(string stored, string candidate) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(stored),
            Encoding.UTF8.GetBytes(candidate));
}
