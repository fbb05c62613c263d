using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Security.Registration;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Data;
using System.Security.Cryptography;
using System.Text;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// The single place that knows how an account earns its right to exist: a <strong>registered</strong>
/// address or mobile number that has demonstrated it can receive mail or SMS.
///
/// It is deliberately channel-agnostic. The <em>proof</em> a channel produces (a link to be clicked, a
/// code that was typed) and the <em>contact</em> a channel reaches (an address, a number) are
/// independent of each other.
/// </summary>
public sealed partial class RegistrationConfirmationService
{
    public delegate string ConfirmationUrlBuilder(string token);

    // The link itself grants confirmation, so its token carries 256 random bits. Human entry is only ever
    // the short code.
    private const int LinkTokenBytes = 32;

    private PlatformDbContext _dbContext;
    private ISettingsService _settings;
    private IRegistrationConfirmationChannelCatalog _channels;
    private IEnumerable<IRegistrationConfirmationSender> _senders;
    private IAdminBrandingProvider _branding;
    private IActivityLogger _activityLogger;
    private IClock _clock;
    private ILogger<RegistrationConfirmationService> _logger;

    public RegistrationConfirmationService(
        PlatformDbContext dbContext,
        ISettingsService settings,
        IRegistrationConfirmationChannelCatalog channels,
        IEnumerable<IRegistrationConfirmationSender> senders,
        IAdminBrandingProvider branding,
        IActivityLogger activityLogger,
        IClock clock,
        ILogger<RegistrationConfirmationService> logger)
    {
        _dbContext = dbContext;
        _settings = settings;
        _channels = channels;
        _senders = senders;
        _branding = branding;
        _activityLogger = activityLogger;
        _clock = clock;
        _logger = logger;
    }

    // EMAIL AND SMS CHANGES ===============================================================================================================================================
    /// <summary>
    /// Issues a <em>change-of-contact</em> verification for an address or number the member must prove
    /// they hold — by typing the code, or clicking the link, that is sent to it.
    ///
    /// Two things distinguish this from <see cref="IssueAsync"/>. It <strong>ignores the administrator's
    /// decision to waive registration confirmation</strong>: turning that off relaxes the requirement to
    /// <em>open a pending account</em>, it never licensed anyone to change a contact point without ever
    /// proving they can see it. It requests <strong>no contact point</strong>, because the contact is read
    /// from the account itself rather than supplied by the caller.
    /// </summary>
    public async Task<Result<RegistrationConfirmationState>> IssueContactVerificationAsync(
        AppUser user,
        ConfirmationPurpose purpose,
        ConfirmationUrlBuilder buildUrl,
        string? ipAddress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (purpose == ConfirmationPurpose.Registration)
        {
            // Registration is issued through IssueAsync, because it alone may be waived.
            throw new ArgumentOutOfRangeException(nameof(purpose), "Registration confirmations are issued through IssueAsync.");
        }

        // Email changes check EmailConfirmed. Every other purpose that reaches this line is
        // checked against PhoneNumberConfirmed.
        if (purpose == ConfirmationPurpose.EmailChange ? user.EmailConfirmed : user.PhoneNumberConfirmed)
        {
            // Already proven, so there is nothing to re-verify.
            return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.AlreadyConfirmed);
        }

        // Change verifications always use the "email" or "sms-code" channel, whatever channel is
        // set for registration.
        var channelKey = purpose == ConfirmationPurpose.EmailChange ? "email" : "sms-code";
        // isResend is true, so even the first verification of a contact is held to the send cap
        // and cooldown.
        return await SendAsync(user, purpose, channelKey, buildUrl, ipAddress, isResend: true, cancellationToken).ConfigureAwait(false);
    }

    // REGISTRATION CONFIRMATION ===========================================================================================================================================
    /// <summary>
    /// Issues a fresh confirmation for a registration, on the channel chosen in settings. When
    /// <see cref="RegistrationConfirmationSettings.IsEnabled"/> is off nothing is sent and the result is
    /// a <c>Disabled</c> failure.
    /// </summary>
    public Task<Result<RegistrationConfirmationState>> IssueAsync(
        AppUser user,
        ConfirmationUrlBuilder buildUrl,
        string? ipAddress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        // The first issue skips the send cap and cooldown, but if an unspent live row exists it is
        // still reused and its count continues.
        return SendAsync(user, ConfirmationPurpose.Registration, channelKey: null, buildUrl, ipAddress, isResend: false, cancellationToken);
    }

    /// <summary>
    /// Sends a further confirmation to a registered member who has not confirmed yet.
    /// </summary>
    public async Task<Result<RegistrationConfirmationState>> ResendAsync(
        Guid userId,
        ConfirmationUrlBuilder buildUrl,
        string? ipAddress = null,
        CancellationToken cancellationToken = default)
    {
        var user = await _dbContext.Set<AppUser>().FirstOrDefaultAsync(candidate => candidate.Id == userId, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.NotFound);
        }

        if (user.RegistrationConfirmedOnUtc is not null)
        {
            return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.AlreadyConfirmed);
        }

        return await SendAsync(user, ConfirmationPurpose.Registration, channelKey: null, buildUrl, ipAddress, isResend: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a further confirmation given only the handle a client was holding. The client never learns
    /// the account it belongs to — that is how an unverified address stays unclaimed.
    /// </summary>
    public async Task<Result<RegistrationConfirmationState>> ResendByHandleAsync(
        Guid confirmationId,
        ConfirmationUrlBuilder buildUrl,
        string? ipAddress = null,
        CancellationToken cancellationToken = default)
    {
        var handle = await _dbContext.Set<RegistrationConfirmation>()
            .AsNoTracking()
            .Where(row => row.Id == confirmationId)
            .Select(row => new { row.UserId, row.Destination })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (handle is null)
        {
            return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.NotFound);
        }

        // Decoy rows are the only ones written with Guid.Empty as their owner.
        if (handle.UserId == Guid.Empty)
        {
            // A handle that belongs to no account was issued as a decoy, so it is renewed as one: the reply
            // then looks the same as a real resend.
            return await IssueDecoyAsync(handle.Destination, ipAddress, confirmationId, cancellationToken).ConfigureAwait(false);
        }

        return await ResendAsync(handle.UserId, buildUrl, ipAddress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a confirmation that belongs to no account and sends nothing, so that the reply for an
    /// address nobody registered looks like any other. Renewing through an existing handle is held to the
    /// same send limits and cooldown as a real confirmation.
    /// </summary>
    public async Task<Result<RegistrationConfirmationState>> IssueDecoyAsync(
        string destination,
        string? ipAddress = null,
        Guid? existingId = null,
        CancellationToken cancellationToken = default)
    {
        var options = await _settings.GetAsync<RegistrationConfirmationSettings>(cancellationToken).ConfigureAwait(false);
        if (!options.IsEnabled)
        {
            return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.Disabled);
        }

        var channel = _channels.Find(options.Channel);
        if (channel is null)
        {
            return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.NoChannel);
        }

        var now = _clock.UtcNow;
        RegistrationConfirmation? existing = null;
        if (existingId is { } id)
        {
            // The UserId filter means only decoy rows can be renewed here. A real handle passed as
            // existingId is ignored, and a new decoy row is created instead.
            existing = await _dbContext.Set<RegistrationConfirmation>()
                .FirstOrDefaultAsync(row => row.Id == id && row.UserId == Guid.Empty, cancellationToken)
                .ConfigureAwait(false);
        }

        if (existing is not null && existing.ExpiresOnUtc > now)
        {
            if (existing.SendCount >= options.MaxSendsPerRegistration)
            {
                return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.TooMany);
            }

            // For example, if the last send was at 10:00:00 with a 60-second cooldown and it is
            // now 10:00:45, the wait is 15 s. A fractional remainder is rounded up, so 0.2 s is
            // reported as 1 s.
            var wait = existing.LastSentOnUtc.AddSeconds(options.ResendCooldownSeconds) - now;
            if (wait > TimeSpan.Zero)
            {
                return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.TooSoon((int)Math.Ceiling(wait.TotalSeconds)));
            }
        }

        // The secret itself is discarded. Nothing is sent, and a decoy row only needs to look like
        // a real one in shape and timing.
        var (_, salt, hash) = MintSecret(channel.Proof, options.CodeLength);
        var lifetimeMinutes = options.LifetimeMinutesFor(channel.Proof);
        // The send count continues only while the earlier decoy is still live, matching the rule
        // used for real sends.
        var sendCount = existing is not null && existing.ExpiresOnUtc > now ? existing.SendCount + 1 : 1;

        var confirmation = existing ?? new RegistrationConfirmation
        {
            UserId = Guid.Empty,
            Channel = channel.Key,
            Destination = destination,
            SecretHash = hash,
            Salt = salt
        };

        confirmation.Channel = channel.Key;
        confirmation.Proof = channel.Proof;
        confirmation.Destination = destination;
        confirmation.SecretHash = hash;
        confirmation.Salt = salt;
        confirmation.CreatedOnUtc = now;
        confirmation.ExpiresOnUtc = now.AddMinutes(lifetimeMinutes);
        confirmation.Attempts = 0;
        confirmation.SendCount = sendCount;
        confirmation.LastSentOnUtc = now;
        confirmation.IpAddress = ipAddress;

        if (existing is null)
        {
            _dbContext.Set<RegistrationConfirmation>().Add(confirmation);
        }

        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return Result.Success(Describe(confirmation, options, now));
    }

    // LOOKUP ==============================================================================================================================================================
    /// <summary>
    /// The latest unspent confirmation for an account, or <c>null</c> when there is none. Drives the
    /// member dashboard: an unconfirmed account sees where its message went, how long the code is good
    /// for, and when it may ask for a fresh one.
    /// </summary>
    public async Task<RegistrationConfirmationState?> FindLatestForUserAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var options = await _settings.GetAsync<RegistrationConfirmationSettings>(cancellationToken).ConfigureAwait(false);
        var registration = await _dbContext.Set<RegistrationConfirmation>()
            .AsNoTracking()
            .Where(row => row.UserId == userId && row.ConsumedOnUtc == null)
            .OrderByDescending(row => row.CreatedOnUtc)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        return registration is null ? null : Describe(registration, options, _clock.UtcNow);
    }

    /// <summary>
    /// The record behind a live confirmation, for the entry page to show without asking for anything.
    /// Returns <c>null</c> when the handle is unknown, already spent, lapsed, or out of attempts - the
    /// same single outcome, so the page reveals nothing about which.
    /// </summary>
    public async Task<RegistrationConfirmationState?> FindActiveAsync(
        Guid confirmationId,
        ConfirmationPurpose expectedPurpose,
        CancellationToken cancellationToken = default)
    {
        var options = await _settings.GetAsync<RegistrationConfirmationSettings>(cancellationToken).ConfigureAwait(false);
        var now = _clock.UtcNow;
        var confirmation = await _dbContext.Set<RegistrationConfirmation>()
            .AsNoTracking()
            .FirstOrDefaultAsync(row =>
                row.Id == confirmationId
                && row.Purpose == expectedPurpose
                && row.ConsumedOnUtc == null
                && row.ExpiresOnUtc > now,
                cancellationToken)
            .ConfigureAwait(false);

        // Only codes have an attempt cap. A link stays active until it is spent or expires.
        if (confirmation is null
            || (confirmation.Proof == RegistrationConfirmationProof.Code && confirmation.Attempts >= options.MaxCodeAttempts))
        {
            return null;
        }

        return Describe(confirmation, options, now);
    }

    // CONSUMPTION =========================================================================================================================================================
    /// <summary>
    /// Confirms through the link in the message. The token is unguessable and one-shot, and it had to be
    /// delivered over a channel the member has shown they can read.
    /// </summary>
    public async Task<Result<ConfirmedContact>> ConfirmByLinkAsync(string token, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return Result.Failure<ConfirmedContact>(RegistrationConfirmationErrors.NotFound);
        }

        byte[] secret;
        try
        {
            // Tokens that are not valid base64url give the same NotFound as unknown ones.
            secret = WebEncoders.Base64UrlDecode(token.Trim());
        }
        catch (FormatException)
        {
            return Result.Failure<ConfirmedContact>(RegistrationConfirmationErrors.NotFound);
        }

        var hash = HashBytes(secret);
        // A link carries no salt, so its unsalted hash can be looked up directly. This is why
        // links use HashBytes and codes use the salted Hash.
        var confirmation = await _dbContext.Set<RegistrationConfirmation>()
            .AsNoTracking()
            .FirstOrDefaultAsync(row => row.SecretHash == hash && row.Proof == RegistrationConfirmationProof.Link, cancellationToken)
            .ConfigureAwait(false);

        if (confirmation is null)
        {
            return Result.Failure<ConfirmedContact>(RegistrationConfirmationErrors.NotFound);
        }

        if (confirmation.ConsumedOnUtc is not null)
        {
            return await AlreadyConfirmedAsync(confirmation, cancellationToken).ConfigureAwait(false);
        }

        // Expiry is checked here only to give a clearer error. The compare-and-swap in
        // ConsumeAsync checks it again at the moment of writing.
        if (confirmation.ExpiresOnUtc <= _clock.UtcNow)
        {
            return Result.Failure<ConfirmedContact>(RegistrationConfirmationErrors.Expired);
        }

        return await ConsumeAsync(confirmation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Confirms with the code that arrived in a message. The caller names the confirmation it is working
    /// with, so an attempt counts against that message and not against the account. An unknown handle and
    /// a handle of the wrong kind return the same <c>NotFound</c>.
    /// </summary>
    public async Task<Result<ConfirmedContact>> ConfirmByCodeAsync(
        Guid confirmationId,
        string code,
        ConfirmationPurpose expectedPurpose,
        CancellationToken cancellationToken = default)
    {
        var options = await _settings.GetAsync<RegistrationConfirmationSettings>(cancellationToken).ConfigureAwait(false);
        var confirmation = await _dbContext.Set<RegistrationConfirmation>()
            .AsNoTracking()
            .FirstOrDefaultAsync(row => row.Id == confirmationId, cancellationToken)
            .ConfigureAwait(false);

        if (confirmation is null
            || confirmation.Proof != RegistrationConfirmationProof.Code
            || confirmation.Purpose != expectedPurpose)
        {
            return Result.Failure<ConfirmedContact>(RegistrationConfirmationErrors.NotFound);
        }

        if (confirmation.ConsumedOnUtc is not null)
        {
            return await AlreadyConfirmedAsync(confirmation, cancellationToken).ConfigureAwait(false);
        }

        if (confirmation.ExpiresOnUtc <= _clock.UtcNow)
        {
            return Result.Failure<ConfirmedContact>(RegistrationConfirmationErrors.Expired);
        }

        // The cap is checked before hashing, so a code entered after the cap is reached is
        // rejected even if it is correct.
        if (confirmation.Attempts >= options.MaxCodeAttempts)
        {
            return Result.Failure<ConfirmedContact>(RegistrationConfirmationErrors.Exhausted);
        }

        // Each guess claims an attempt atomically before it is evaluated. The counter only rises
        // while the row is unspent and still under the cap, so concurrent guesses cannot push
        // Attempts past MaxCodeAttempts, and a row consumed in the meantime is left alone.
        var claimed = await _dbContext.Set<RegistrationConfirmation>()
            .Where(row => row.Id == confirmationId && row.ConsumedOnUtc == null && row.Attempts < options.MaxCodeAttempts)
            .ExecuteUpdateAsync(setters => setters.SetProperty(row => row.Attempts, row => row.Attempts + 1), cancellationToken)
            .ConfigureAwait(false);

        if (claimed != 1)
        {
            return Result.Failure<ConfirmedContact>(RegistrationConfirmationErrors.Exhausted);
        }

        // The typed code is trimmed and passed through PersianDate.ToAsciiDigits before hashing,
        // because the stored hash was made from the code exactly as GenerateCode produced it. A
        // null code is hashed as an empty string and simply fails to match.
        var candidate = Hash(confirmation.Salt, PersianDate.ToAsciiDigits((code ?? string.Empty).Trim()));
        if (!FixedTimeEquals(confirmation.SecretHash, candidate))
        {
            int remaining;
            // This reads back the attempts already used, not the attempts left. Reading it after
            // the update means concurrent guesses are counted too.
            remaining = await _dbContext.Set<RegistrationConfirmation>()
                .AsNoTracking()
                .Where(row => row.Id == confirmationId)
                .Select(row => row.Attempts)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            // For example, with a cap of 5 and 3 attempts used, 2 remain. At 5 used the result is
            // Exhausted instead of Incorrect(0).
            var left = Math.Max(options.MaxCodeAttempts - remaining, 0);
            return Result.Failure<ConfirmedContact>(left == 0
                ? RegistrationConfirmationErrors.Exhausted
                : RegistrationConfirmationErrors.Incorrect(left));
        }

        return await ConsumeAsync(confirmation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Confirms an account without the member's involvement and retires any outstanding confirmations.
    /// Meant for an administrator; the reason is written to the activity log.
    /// </summary>
    public async Task<Result> ConfirmManuallyAsync(Guid userId, string reason, CancellationToken cancellationToken = default)
    {
        var user = await _dbContext.Set<AppUser>().FirstOrDefaultAsync(candidate => candidate.Id == userId, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            return Result.Failure(RegistrationConfirmationErrors.NotFound);
        }

        // Confirming an account that is already confirmed succeeds without any change or log
        // entry.
        if (user.RegistrationConfirmedOnUtc is not null)
        {
            return Result.Success();
        }

        user.RegistrationConfirmedOnUtc = _clock.UtcNow;
        await RetireOutstandingAsync(user.Id, cancellationToken).ConfigureAwait(false);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The log call is given no cancellation token, so a request cancelled after the save still
        // leaves its audit entry.
        await _activityLogger.LogAsync(
            action: "user.registration.confirmed",
            targetType: "User",
            targetId: user.Id.ToString(),
            comment: reason,
            cancellationToken: default).ConfigureAwait(false);
        return Result.Success();
    }

    private async Task<Result<RegistrationConfirmationState>> SendAsync(
        AppUser user,
        ConfirmationPurpose purpose,
        string? channelKey,
        ConfirmationUrlBuilder buildUrl,
        string? ipAddress,
        bool isResend,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(buildUrl);

        var options = await _settings.GetAsync<RegistrationConfirmationSettings>(cancellationToken).ConfigureAwait(false);

        // When the administrator has withdrawn the requirement, nothing is sent and nothing is recorded.
        // This applies only to registration: verifying a contact the member says is theirs cannot be waived.
        if (purpose == ConfirmationPurpose.Registration && !options.IsEnabled)
        {
            return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.Disabled);
        }

        var channel = _channels.Find(channelKey ?? options.Channel);
        if (channel is null)
        {
            return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.NoChannel);
        }

        var sender = _senders.FirstOrDefault(candidate => string.Equals(candidate.ChannelKey, channel.Key, StringComparison.Ordinal));
        // Senders are matched to the channel by exact, case-sensitive key.
        if (sender is null)
        {
            // A channel was declared without anyone wiring it up. This is a deployment mistake, and the
            // honest answer on the member's screen is still "nothing could be sent right now".
            _logger.LogError("Registration confirmation channel '{Channel}' is declared but has no sender registered.", channel.Key);
            return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.NoChannel);
        }

        if (!TryResolveDestination(user, channel.Contact, out var destination))
        {
            // e.g. the SMS channel selected for an account that registered by email and never gave a
            // number. Naming the problem is safe: it is the member's own address or number that is
            // missing, and the alternative - silence - is indistinguishable from it working.
            return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.MissingContact);
        }

        var now = _clock.UtcNow;
        // Rows are scoped to this user and purpose, so a registration resend does not count
        // against an email-change verification.
        var purposeScope = await _dbContext.Set<RegistrationConfirmation>()
            .Where(row => row.UserId == user.Id && row.Purpose == purpose && row.ConsumedOnUtc == null)
            .OrderByDescending(row => row.CreatedOnUtc)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // The limits apply only while the latest unspent row is still live. A lapsed row is
        // reused, and its count starts again at 1.
        if (isResend && purposeScope is not null && purposeScope.ExpiresOnUtc > now)
        {
            if (purposeScope.SendCount >= options.MaxSendsPerRegistration)
            {
                return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.TooMany);
            }

            // This uses the same cooldown arithmetic as for decoys. A wait of 14.1 s is reported
            // as 15 s, so a retry made at the reported time is never still too early.
            var remaining = purposeScope.LastSentOnUtc.AddSeconds(options.ResendCooldownSeconds) - now;
            if (remaining > TimeSpan.Zero)
            {
                return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.TooSoon((int)Math.Ceiling(remaining.TotalSeconds)));
            }
        }

        var lifetimeMinutes = options.LifetimeMinutesFor(channel.Proof);
        var (secret, salt, hash) = MintSecret(channel.Proof, options.CodeLength);
        // This count is worked out before the row's ExpiresOnUtc is overwritten below. Moving it
        // after those assignments would always see a live row.
        var sendCount = purposeScope is not null && purposeScope.ExpiresOnUtc > now ? purposeScope.SendCount + 1 : 1;

        // At most one unspent row per user and purpose is kept. A resend re-mints that row in
        // place, so its Id (the handle the client holds) stays the same and the earlier link or
        // code stops matching.
        var confirmation = purposeScope ?? new RegistrationConfirmation
        {
            UserId = user.Id,
            Purpose = purpose,
            Channel = channel.Key,
            Proof = channel.Proof,
            Destination = destination,
            SecretHash = hash,
            Salt = salt
        };

        confirmation.Channel = channel.Key;
        confirmation.Proof = channel.Proof;
        confirmation.Destination = destination;
        confirmation.SecretHash = hash;
        confirmation.Salt = salt;
        confirmation.CreatedOnUtc = now;
        confirmation.ExpiresOnUtc = now.AddMinutes(lifetimeMinutes);
        confirmation.Attempts = 0;
        confirmation.SendCount = sendCount;
        confirmation.LastSentOnUtc = now;
        confirmation.IpAddress = ipAddress;

        if (purposeScope is null)
        {
            _dbContext.Set<RegistrationConfirmation>().Add(confirmation);
        }

        // The row is saved before the message goes out, so the secret in the message always has a
        // stored hash to match.
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var branding = await _branding.GetAsync(cancellationToken).ConfigureAwait(false);
        var message = new RegistrationConfirmationMessage
        {
            UserId = user.Id,
            Destination = destination,
            DisplayName = ResolveDisplayName(user),
            SiteName = branding.SiteName,
            Proof = channel.Proof,
            ConfirmationUrl = channel.Proof == RegistrationConfirmationProof.Link ? buildUrl(secret) : null,
            Code = channel.Proof == RegistrationConfirmationProof.Code ? secret : null,
            ExpiresInMinutes = lifetimeMinutes
        };

        Result sent;
        try
        {
            sent = await sender.SendAsync(message, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A channel that throws must not strand the member. Convert it into the same failure a
            // declined send produces.
            _logger.LogError(exception, "Registration confirmation channel '{Channel}' threw while sending.", channel.Key);
            sent = Result.Failure(RegistrationConfirmationErrors.NotSent);
        }

        // The row keeps its new secret but expires now. Both ConfirmByLinkAsync and
        // ConfirmByCodeAsync then reject it, and the next send starts a fresh count because the
        // row is no longer live.
        if (sent.IsFailure)
        {
            // The row is left in place, but expired and not counting against the resend budget: a message
            // that never left cannot be its recipient's failure.
            confirmation.SendCount = Math.Max(confirmation.SendCount - 1, 0);
            confirmation.ExpiresOnUtc = now;
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogWarning(
                "A registration confirmation for {User} could not be sent over '{Channel}': {Error}",
                user.Id,
                channel.Key,
                sent.Error.Message);
            return Result.Failure<RegistrationConfirmationState>(RegistrationConfirmationErrors.NotSent);
        }

        // The log call is given no cancellation token, so once the send has happened, a cancelled
        // request cannot skip the record.
        await _activityLogger.LogAsync(
            action: purpose == ConfirmationPurpose.Registration ? isResend ? "user.registration.confirmation_resent" : "user.registration.confirmation_sent" : "user.contact.verification_sent",
            targetType: "User",
            targetId: user.Id.ToString(),
            comment: $"purpose={purpose};channel={channel.Key}",
            cancellationToken: default).ConfigureAwait(false);

        return Result.Success(Describe(confirmation, options, now));
    }

    /// <summary>
    /// A spent confirmation answers "already confirmed" only while its account still holds what it proved;
    /// a decoy, a vanished account or a contact changed since answer as unknown.
    /// </summary>
    private async Task<Result<ConfirmedContact>> AlreadyConfirmedAsync(RegistrationConfirmation confirmation, CancellationToken cancellationToken)
    {
        var user = confirmation.UserId == Guid.Empty
            ? null
            : await _dbContext.Set<AppUser>()
                .AsNoTracking()
                .FirstOrDefaultAsync(candidate => candidate.Id == confirmation.UserId, cancellationToken)
                .ConfigureAwait(false);
        var holds = user is not null && confirmation.Purpose switch
        {
            ConfirmationPurpose.EmailChange => user.EmailConfirmed,
            ConfirmationPurpose.SmsChange => user.PhoneNumberConfirmed,
            _ => user.RegistrationConfirmedOnUtc is not null,
        };
        return Result.Failure<ConfirmedContact>(holds
            ? RegistrationConfirmationErrors.AlreadyConfirmed
            : RegistrationConfirmationErrors.NotFound);
    }

    private async Task<Result<ConfirmedContact>> ConsumeAsync(RegistrationConfirmation confirmation, CancellationToken cancellationToken)
    {
        // Every read of RegistrationConfirmation in this class is untracked, so the row changes
        // only through ExecuteUpdate. The user loaded here is tracked, and the SaveChangesAsync
        // below writes its flags.
        var user = await _dbContext.Set<AppUser>().FirstOrDefaultAsync(candidate => candidate.Id == confirmation.UserId, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            return Result.Failure<ConfirmedContact>(RegistrationConfirmationErrors.NotFound);
        }

        // The message can be delayed, and the account's address or number may have changed in the
        // meantime. Confirming it would vouch for a contact the message never reached; the member's way
        // to a confirmation that still matters is to ask for a new one.
        if (!StillAddressedToCurrentContact(user, confirmation))
        {
            return Result.Failure<ConfirmedContact>(RegistrationConfirmationErrors.Expired);
        }

        var now = _clock.UtcNow;

        // Consumption is a compare-and-swap: the row is only ours if it was still unspent the instant we
        // wrote it. Without this, two concurrent requests carrying the same link could both "confirm".
        var updated = await _dbContext.Set<RegistrationConfirmation>()
            .Where(row => row.Id == confirmation.Id
                && row.ConsumedOnUtc == null
                && row.ExpiresOnUtc > now
                && row.SecretHash == confirmation.SecretHash)
            .ExecuteUpdateAsync(setters => setters.SetProperty(row => row.ConsumedOnUtc, now), cancellationToken)
            .ConfigureAwait(false);

        if (updated != 1)
        {
            return Result.Failure<ConfirmedContact>(RegistrationConfirmationErrors.NotFound);
        }

        // Confirming marks the contact the message reached as confirmed.
        switch (confirmation.Purpose)
        {
            case ConfirmationPurpose.EmailChange:
                user.EmailConfirmed = true;
                break;
            case ConfirmationPurpose.SmsChange:
                user.PhoneNumberConfirmed = true;
                break;
            default:
                // ??= keeps the first confirmation time if the account was already confirmed some
                // other way.
                user.RegistrationConfirmedOnUtc ??= now;

                // A registration confirmation also proves the contact of the channel it went out on.
                var contact = _channels.Find(confirmation.Channel);
                if (contact?.Contact == RegistrationContactChannel.Email)
                {
                    user.EmailConfirmed = true;
                }
                else if (contact?.Contact == RegistrationContactChannel.Mobile)
                {
                    user.PhoneNumberConfirmed = true;
                }
                break;
        }

        var policy = await CompletionPolicyAsync(cancellationToken).ConfigureAwait(false);
        // If the policy is met, the first completion time is kept. If it is not met, for example
        // because the policy now asks for more, the timestamp is cleared.
        user.ProfileCompletedOnUtc = MemberProfileCompletion.Evaluate(user, policy).Count == 0
            ? user.ProfileCompletedOnUtc ?? now
            : null;

        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The log call is given no cancellation token, so a confirmation that was already saved is
        // always logged.
        await _activityLogger.LogAsync(
            action: confirmation.Purpose == ConfirmationPurpose.Registration ? "user.registration.confirmed" : "user.contact.verified",
            targetType: "User",
            targetId: user.Id.ToString(),
            comment: $"purpose={confirmation.Purpose};channel={confirmation.Channel}",
            cancellationToken: default).ConfigureAwait(false);

        return Result.Success(new ConfirmedContact(user.Id, confirmation.Purpose));
    }

    /// <summary>
    /// The profile policy in force now. Read at every confirmation, because an administrator may have
    /// changed the requirement since this member registered.
    /// </summary>
    private async Task<ProfileCompletionPolicy> CompletionPolicyAsync(CancellationToken cancellationToken)
    {
        var options = await _settings.GetAsync<RegistrationConfirmationSettings>(cancellationToken).ConfigureAwait(false);
        return new ProfileCompletionPolicy(options.RequireVerifiedEmail, options.RequireVerifiedMobile);
    }

    /// <summary>
    /// True while the contact a change confirmation was issued for is still the one on the account;
    /// any other confirmation always passes.
    /// </summary>
    private static bool StillAddressedToCurrentContact(AppUser user, RegistrationConfirmation confirmation) => confirmation.Purpose switch
    {
        ConfirmationPurpose.EmailChange => string.Equals(user.Email?.Trim(), confirmation.Destination, StringComparison.OrdinalIgnoreCase),
        ConfirmationPurpose.SmsChange => SmsPhoneNumbers.TryNormalize(user.PhoneNumber, out var number) && string.Equals(number.International, confirmation.Destination, StringComparison.Ordinal),
        _ => true
    };

    /// <summary>
    /// This runs as a direct database update, so it takes effect immediately and is not held back
    /// until the next SaveChangesAsync.
    /// </summary>
    private Task RetireOutstandingAsync(Guid userId, CancellationToken cancellationToken)
    {
        // Spent rather than deleted, so the rows stay on record. A spent row is inert - consumption
        // requires the row to be unspent.
        var now = _clock.UtcNow;
        return _dbContext.Set<RegistrationConfirmation>()
            .Where(row => row.UserId == userId && row.ConsumedOnUtc == null)
            .ExecuteUpdateAsync(setters => setters.SetProperty(row => row.ConsumedOnUtc, now), cancellationToken);
    }

    private RegistrationConfirmationState Describe(
        RegistrationConfirmation confirmation,
        RegistrationConfirmationSettings options,
        DateTimeOffset now)
    {
        return new RegistrationConfirmationState(
            confirmation.Id,
            confirmation.Proof,
            confirmation.Channel,
            MaskDestination(confirmation),
            Seconds(confirmation.ExpiresOnUtc - now),
            Seconds(confirmation.LastSentOnUtc.AddSeconds(options.ResendCooldownSeconds) - now),
            Math.Max(options.MaxSendsPerRegistration - confirmation.SendCount, 0));
    }

    private string MaskDestination(RegistrationConfirmation confirmation)
    {
        var channel = _channels.Find(confirmation.Channel);
        // Any channel the catalog no longer knows is masked as an email address.
        return channel?.Contact == RegistrationContactChannel.Mobile
            ? SmsPhoneNumbers.Mask(confirmation.Destination)
            : MaskEmail(confirmation.Destination);
    }

    /// <summary>
    /// Masks an address for display while keeping it recognisable to its owner. A blank address gives an
    /// empty result.
    /// </summary>
    internal static string MaskEmail(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return string.Empty;
        }

        var at = address.IndexOf('@', StringComparison.Ordinal);
        // A value with no "@", or with "@" first, is masked completely.
        if (at <= 0)
        {
            return new string('*', address.Length);
        }

        var local = address[..at];
        var head = local.Length <= 2 ? local[..1] : local[..2];
        return head + new string('*', Math.Max(local.Length - head.Length, 1)) + address[at..];
    }

    /// <summary>
    /// The address or number a member means by "email" or "sms": the one on their account, reduced to
    /// a canonical form. Refuses rather than substituting when the wanted contact is not on file.
    /// </summary>
    private static bool TryResolveDestination(AppUser user, RegistrationContactChannel contact, out string destination)
    {
        if (contact == RegistrationContactChannel.Email)
        {
            // Addresses are stored trimmed and lowercased, so the comparisons and masking work on
            // a single form.
            destination = user.Email?.Trim().ToLowerInvariant() ?? string.Empty;
            return destination.Length > 0;
        }

        if (SmsPhoneNumbers.TryNormalize(user.PhoneNumber, out var number))
        {
            destination = number.International;
            return true;
        }

        destination = string.Empty;
        return false;
    }

    private static string ResolveDisplayName(AppUser user)
    {
        var name = user.DisplayName;
        if (string.IsNullOrWhiteSpace(name))
        {
            name = (user.FirstName + " " + user.LastName).Trim();
        }

        // This fixed wording is the fallback when the account has neither a display name nor a
        // first or last name.
        return string.IsNullOrWhiteSpace(name) ? "کاربر گرامی" : name.Trim();
    }

    /// <summary>
    /// Mints the secret the recipient will bring back. A link carries 256 random bits and nothing else,
    /// so storing only its SHA-256 is sound. A code is a few decimal digits, so it is folded into a salted
    /// hash instead; the lifetime and the attempt cap on <see cref="ConfirmByCodeAsync"/> are what limit
    /// guessing.
    /// </summary>
    private static (string Secret, string Salt, string Hash) MintSecret(RegistrationConfirmationProof proof, int codeLength)
    {
        if (proof == RegistrationConfirmationProof.Link)
        {
            // 32 bytes encode to 43 base64url characters with no padding.
            var bytes = RandomNumberGenerator.GetBytes(LinkTokenBytes);
            return (WebEncoders.Base64UrlEncode(bytes), string.Empty, HashBytes(bytes));
        }

        // Code lengths are kept between 4 and 8 digits whatever the setting says.
        var code = GenerateCode(Math.Clamp(codeLength, 4, 8));
        var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        return (code, salt, Hash(salt, code));
    }

    private static string GenerateCode(int length)
    {
        var digits = new char[length];
        // The first digit is 1 to 9, so the code never starts with zero. A 6-digit code therefore
        // has 900,000 possible values.
        digits[0] = (char)('1' + RandomNumberGenerator.GetInt32(9));
        for (var i = 1; i < length; i++)
        {
            digits[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        }

        return new string(digits);
    }

    /// <summary>
    /// Negative spans become 0, and partial seconds are rounded up. For example, 59.1 s becomes 60.
    /// </summary>
    private static int Seconds(TimeSpan remaining) => remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalSeconds);

    private static string Hash(string salt, string secret) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(salt + secret)));

    private static string HashBytes(byte[] secret) => Convert.ToBase64String(SHA256.HashData(secret));

    /// <summary>
    /// Both values are base64 SHA-256 hashes of the same length, so the comparison time does not
    /// depend on where they first differ.
    /// </summary>
    private static bool FixedTimeEquals(string stored, string candidate) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(candidate));
}
