using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Services;

/// <summary>
/// Sends a stored <see cref="SmsMessage"/> through the configured gateway chain (<c>ISmsDispatcher</c>).
/// </summary>
/// <remarks>
/// <para>
/// The dispatcher walks an ordered <i>fallback chain</i>: the provider pinned on the message is tried first,
/// then the other enabled gateways. A gateway is skipped — not failed — when it has reached its daily limit.
/// Every failed attempt advances the chain; the first success ends it.
/// </para>
/// <para>
/// A message that still fails after every gateway is left <c>Pending</c> while its last error is retryable and
/// it has not expired — the next pass retries it — and becomes <c>Failed</c> otherwise. A permanent failure —
/// a bad number or a missing template mapping — never retries.
/// </para>
/// </remarks>
internal sealed class SmsDispatcher : ISmsDispatcher
{
    /// <summary>Template parameters are stored as JSON using the platform's web conventions (camelCase names).</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly PlatformDbContext _dbContext;
    private readonly ISettingsService _settings;
    private readonly SmsProviderConfigService _gateways;
    private readonly SmsTemplateMappingService _mappings;
    private readonly IClock _clock;
    private readonly ILogger<SmsDispatcher> _logger;

    public SmsDispatcher(
        PlatformDbContext dbContext,
        ISettingsService settings,
        SmsProviderConfigService gateways,
        SmsTemplateMappingService mappings,
        IClock clock,
        ILogger<SmsDispatcher> logger)
    {
        _dbContext = dbContext;
        _settings = settings;
        _gateways = gateways;
        _mappings = mappings;
        _clock = clock;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result> DispatchAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        // The row is loaded tracked, so every later status change is written by the
        // SaveChangesAsync calls below.
        SmsMessage? message = await _dbContext.Set<SmsMessage>()
            .FirstOrDefaultAsync(row => row.Id == messageId, cancellationToken)
            .ConfigureAwait(false);
        // An unknown id is reported as a failure, and nothing is saved.
        if (message is null)
        {
            return Result.Failure(SmsErrors.MessageMissing(messageId));
        }

        // Statuses above Sending are final, so this relies on Pending and Sending sorting before
        // every final status. A retry of a delivered or failed row returns success without
        // touching it.
        if (message.Status > SmsMessageStatus.Sending)
        {
            return Result.Success(); // already final — never re-send something that was delivered
        }

        SmsSettings options = await _settings.GetAsync<SmsSettings>().ConfigureAwait(false);

        if (!options.IsEnabled)
        {
            return await FailAsync(message, SmsErrors.Disabled, cancellationToken).ConfigureAwait(false);
        }

        if (IsExpired(message, options))
        {
            return await FailAsync(message, SmsErrors.Expired, cancellationToken).ConfigureAwait(false);
        }

        // Count this pass as an attempt up front, so the hard cap holds even for unexpected failures.
        message.Status = SmsMessageStatus.Sending;
        // The attempt counter rises before test mode and gateway selection, so simulated and
        // provider-less passes are counted too.
        message.Attempts++;

        if (options.TestMode)
        {
            // Marked as accepted WITHOUT contacting a provider — flagged clearly as "simulated" in the
            // diagnostic fields, so a test send is both safe (no provider charge) and honestly labelled.
            return await SimulateAsync(message, cancellationToken).ConfigureAwait(false);
        }

        List<ResolvedSmsGateway> chain = await BuildChainAsync(message, options, cancellationToken).ConfigureAwait(false);
        if (chain.Count == 0)
        {
            return await FailAsync(message, SmsErrors.NoProvider, cancellationToken).ConfigureAwait(false);
        }

        // This initial value only survives when the chain is empty. Otherwise every iteration
        // overwrites it with that gateway's error.
        Error lastError = SmsErrors.NoProvider;
        foreach (ResolvedSmsGateway gateway in chain)
        {
            Result<SmsDispatchResult> attempt = await SendThroughAsync(message, gateway, cancellationToken).ConfigureAwait(false);
            if (attempt.IsSuccess)
            {
                return await SucceedAsync(message, gateway, attempt.Value, cancellationToken).ConfigureAwait(false);
            }

            lastError = attempt.Error;

            _logger.LogWarning(
                "SMS {MessageId} was refused by gateway '{Gateway}' ({ErrorCode}): {ErrorMessage}",
                message.Id, gateway.Config.Name, attempt.Error.Code, attempt.Error.Message);
        }

        // No gateway accepted it. An outage of every provider leaves it Pending for the next pass (and the
        // cap in IsExpired eventually fails it) — but only while it is still retryable; a rejection is final.
        if (SmsErrors.IsRetryable(lastError.Code) && !IsExpired(message, options))
        {
            message.Status = SmsMessageStatus.Pending;
            message.ErrorCode = lastError.Code;
            // The stored error text is capped at 1000 characters, the same cap every failure path
            // uses.
            message.ErrorMessage = SmsProviderConfigService.Truncate(lastError.Message, 1000);
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return Result.Failure(lastError);
        }

        return await FailAsync(message, lastError, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Result> DispatchBatchAsync(IReadOnlyList<Guid> messageIds, CancellationToken cancellationToken = default)
    {
        // An empty id list succeeds without reading settings or touching the database.
        ArgumentNullException.ThrowIfNull(messageIds);
        if (messageIds.Count == 0)
        {
            return Result.Success();
        }

        // Ids with no matching row are silently absent from the result, and duplicate ids load a
        // row once.
        List<SmsMessage> messages = await _dbContext.Set<SmsMessage>()
            .Where(row => messageIds.Contains(row.Id))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Already-final rows are dropped and never re-sent.
        List<SmsMessage> pending = messages
            .Where(message => message.Status <= SmsMessageStatus.Sending)
            .ToList();
        if (pending.Count == 0)
        {
            return Result.Success();
        }

        SmsSettings options = await _settings.GetAsync<SmsSettings>().ConfigureAwait(false);
        if (!options.IsEnabled)
        {
            return await FailAllAsync(pending, SmsErrors.Disabled, cancellationToken).ConfigureAwait(false);
        }

        foreach (SmsMessage message in pending)
        {
            // Status and Attempts change in memory for every pending row before the enable and
            // test-mode branches finish; they reach the database only through a later save.
            message.Status = SmsMessageStatus.Sending;
            message.Attempts++;
        }

        if (options.TestMode)
        {
            foreach (SmsMessage message in pending)
            {
                MarkSimulated(message);
            }

            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }

        // The batch shares one primary gateway. A number that does not parse marks only itself and is
        // dropped from the send; the rest still go out together.
        var numbers = new List<SmsPhoneNumber>(pending.Count);
        var sendable = new List<SmsMessage>(pending.Count);
        foreach (SmsMessage message in pending)
        {
            if (SmsPhoneNumbers.TryNormalize(message.Recipient, out SmsPhoneNumber number))
            {
                numbers.Add(number);
                sendable.Add(message);
            }
            else
            {
                // The invalid row is only changed in memory here. It is persisted by whichever
                // save ends this method: success, retry, failure, or the no-recipient save.
                message.Status = SmsMessageStatus.Failed;
                message.ErrorCode = "invalid_number";
                message.ErrorMessage = "شمارهٔ ذخیره\u200Cشده معتبر نیست.";
            }
        }

        // When every number is invalid, this save persists those failures and no gateway is
        // contacted.
        if (sendable.Count == 0)
        {
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return Result.Failure(SmsErrors.NoRecipients);
        }

        // The whole batch goes out with the first sendable message's text and through the chain
        // built from its pinned gateway; the other messages' own text and pins are not consulted.
        string text = sendable[0].Text ?? string.Empty;
        List<ResolvedSmsGateway> chain = await BuildChainAsync(sendable[0], options, cancellationToken).ConfigureAwait(false);

        Error lastError = SmsErrors.NoProvider;
        foreach (ResolvedSmsGateway gateway in chain)
        {
            // A gateway without free-text support is skipped rather than tried, and its
            // NotSupported error becomes lastError only if no later gateway replaces it.
            if (!gateway.Provider.Descriptor.Supports(SmsProviderCapabilities.SendText))
            {
                lastError = SmsErrors.NotSupported("ارسال متن آزاد");
                continue;
            }

            Result<SmsDispatchResult> attempt = await gateway.Provider.SendTextAsync(
                    gateway.Settings,
                    new SmsTextDispatch { Recipients = numbers, Text = text },
                    cancellationToken)
                .ConfigureAwait(false);

            if (attempt.IsSuccess)
            {
                ApplyBatchSuccess(sendable, gateway, attempt.Value);
                await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                return Result.Success();
            }

            lastError = attempt.Error;
            _logger.LogWarning(
                "A batch of {Count} SMS was refused by gateway '{Gateway}' ({ErrorCode}): {ErrorMessage}",
                sendable.Count, gateway.Config.Name, attempt.Error.Code, attempt.Error.Message);
        }

        // Unlike the single dispatch, this path does not check expiry before leaving the batch
        // Pending.
        if (SmsErrors.IsRetryable(lastError.Code))
        {
            foreach (SmsMessage message in sendable)
            {
                message.Status = SmsMessageStatus.Pending;
                message.ErrorCode = lastError.Code;
                message.ErrorMessage = SmsProviderConfigService.Truncate(lastError.Message, 1000);
            }

            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return Result.Failure(lastError);
        }

        return await FailAllAsync(sendable, lastError, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Applies one gateway's accepted bulk call to every message it carried, with its real diagnostics.</summary>
    /// <remarks>
    /// A bulk call is one indivisible HTTP request: either every message was accepted under one batch
    /// reference, or the call failed as a whole and every message is failed together. Only the gateway's
    /// order reference is shared across the batch — the per-message ids ride along when the response is
    /// per-message (one id per recipient) and are left empty otherwise.
    /// </remarks>
    private void ApplyBatchSuccess(IReadOnlyList<SmsMessage> messages, ResolvedSmsGateway gateway, SmsDispatchResult dispatch)
    {
        DateTimeOffset now = _clock.UtcNow;
        IReadOnlyList<string> accepted = dispatch.RecipientMessageIds;
        // Ids are paired with messages by position only when the counts match. For example, 3
        // messages with 3 ids gives each message its own id. With 3 messages and 1 id, no message
        // gets one.
        bool perMessageIds = accepted.Count == messages.Count;

        for (int i = 0; i < messages.Count; i++)
        {
            SmsMessage message = messages[i];
            message.Status = SmsMessageStatus.Sent;
            message.SentOnUtc = now;
            message.ProviderConfigId = gateway.Config.Id;
            message.ProviderId = gateway.Config.ProviderId;
            // The one batch reference is written to every message in the call, capped at 128
            // characters.
            message.BatchId = SmsProviderConfigService.Truncate(dispatch.BatchId ?? string.Empty, 128);
            message.DeliveryState = SmsDeliveryState.Delivered; // the provider enqueued it
            message.ErrorCode = null;
            message.ErrorMessage = null;

            if (perMessageIds)
            {
                message.ProviderMessageId = SmsProviderConfigService.Truncate(accepted[i], 128);
            }

            if (message.BatchId.Length == 0)
            {
                message.BatchId = null;
            }

            // The provider reports one cost for the whole batch, so it is apportioned evenly — good enough
            // for the audit trail, and it keeps the per-message figure on the receipt meaningful.
            if (dispatch.Cost is { } total && messages.Count > 0)
            {
                // decimal.Round defaults to banker's rounding, and the per-message shares need not
                // add back to the total. For example, a total of 1.00 over 3 messages stores 0.33
                // each, which sums to 0.99.
                message.Cost = decimal.Round(total / messages.Count, 2);
            }
        }
    }

    /// <summary>Fails every message in the batch with the same reason, in one save.</summary>
    private async Task<Result> FailAllAsync(IReadOnlyList<SmsMessage> messages, Error error, CancellationToken cancellationToken)
    {
        foreach (SmsMessage message in messages)
        {
            message.Status = SmsMessageStatus.Failed;
            message.ErrorCode = error.Code;
            message.ErrorMessage = SmsProviderConfigService.Truncate(error.Message, 1000);
        }

        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Failure(error);
    }

    /// <summary>Marks a message accepted without ever contacting a provider — the honest record of a test send.</summary>
    private void MarkSimulated(SmsMessage message)
    {
        message.Status = SmsMessageStatus.Sent;
        message.SentOnUtc = _clock.UtcNow;
        // Unknown delivery state and the Persian test-mode note mark the row as simulated. No
        // provider fields or cost are set.
        message.DeliveryState = SmsDeliveryState.Unknown;
        message.DeliveryDetail = "حالت آزمایشی — ارسال واقعی انجام نشد.";
    }

    /// <summary>
    /// Resolves the ordered gateway chain for a message: the pinned config first, then every other enabled one,
    /// with any gateway that has reached its daily limit dropped. Gateways that do not resolve are skipped —
    /// one bad row never sinks the whole send.
    /// </summary>
    private async Task<List<ResolvedSmsGateway>> BuildChainAsync(
        SmsMessage message, SmsSettings options, CancellationToken cancellationToken)
    {
        IReadOnlyList<SmsProviderConfig> configs = await _gateways.ListEnabledAsync(cancellationToken).ConfigureAwait(false);
        if (configs.Count == 0)
        {
            return [];
        }

        var ordered = new List<SmsProviderConfig>();
        if (message.ProviderConfigId is { } pinned)
        {
            SmsProviderConfig? preferred = configs.FirstOrDefault(config => config.Id == pinned);
            if (preferred is not null)
            {
                ordered.Add(preferred);
            }
        }

        // The pinned config appears once, ahead of the rest in their listed order. A pinned id
        // that is not among the enabled configs is ignored, and the chain starts with the first
        // enabled one.
        ordered.AddRange(configs.Where(config => !ordered.Contains(config)));

        // Failover can be switched off, in which case only the primary gateway is ever tried.
        if (!options.FailoverEnabled && ordered.Count > 1)
        {
            // Keeps only the head of the order: the pinned gateway if it is enabled, otherwise the
            // first enabled one. The daily-limit check runs after this trim, so a capped primary
            // leaves an empty chain.
            ordered.RemoveRange(1, ordered.Count - 1);
        }

        HashSet<Guid> overLimit = await FindGatewaysOverDailyLimitAsync(ordered, cancellationToken).ConfigureAwait(false);

        var chain = new List<ResolvedSmsGateway>(ordered.Count);
        foreach (SmsProviderConfig config in ordered)
        {
            if (overLimit.Contains(config.Id))
            {
                _logger.LogWarning(
                    "SMS gateway '{Gateway}' has reached its daily limit of {Limit} and was skipped.",
                    config.Name, config.DailyLimit);
                continue;
            }

            // Configs that fail to resolve drop out without a log entry here.
            Result<ResolvedSmsGateway> resolved = _gateways.Resolve(config);
            if (resolved.IsSuccess)
            {
                chain.Add(resolved.Value);
            }
        }

        return chain;
    }

    /// <summary>
    /// Which of the given gateways have reached their per-day cap. Only gateways that actually <i>have</i> a
    /// cap are counted, and a single grouped query supplies every count — never one per gateway (N+1).
    /// </summary>
    private async Task<HashSet<Guid>> FindGatewaysOverDailyLimitAsync(
        IReadOnlyList<SmsProviderConfig> configs, CancellationToken cancellationToken)
    {
        // A DailyLimit of 0 or less means no cap, and such gateways never enter the count query.
        List<SmsProviderConfig> withCap = configs.Where(config => config.DailyLimit > 0).ToList();
        Guid[] idsWithCap = withCap.Select(config => config.Id).ToArray();
        if (idsWithCap.Length == 0)
        {
            return [];
        }

        // The window is a rolling 24 hours back from now, not a calendar day. Rows without
        // SentOnUtc are dated by CreatedOnUtc instead.
        DateTimeOffset since = _clock.UtcNow.AddHours(-24);

        // Sent, Failed and Delivered rows all count against the cap, so failed sends still use up
        // a gateway's quota.
        Dictionary<Guid, int> counts = await _dbContext.Set<SmsMessage>()
            .AsNoTracking()
            .Where(message => message.ProviderConfigId != null
                && idsWithCap.Contains((Guid)message.ProviderConfigId)
                && (message.Status == SmsMessageStatus.Sent
                    || message.Status == SmsMessageStatus.Failed
                    || message.Status == SmsMessageStatus.Delivered)
                && (message.SentOnUtc ?? message.CreatedOnUtc) >= since)
            .GroupBy(message => (Guid)message.ProviderConfigId!)
            .Select(group => new { GatewayId = group.Key, Count = group.Count() })
            .ToDictionaryAsync(entry => entry.GatewayId, entry => entry.Count, cancellationToken)
            .ConfigureAwait(false);

        // A gateway with no matching rows counts as 0. A gateway is over its limit once its count
        // reaches the limit: with a limit of 100, the 100th counted row makes it skipped.
        return withCap
            .Where(config => counts.GetValueOrDefault(config.Id) >= config.DailyLimit)
            .Select(config => config.Id)
            .ToHashSet();
    }

    /// <summary>
    /// Sends through one gateway. A message without a template code goes out as free text; one with a code
    /// is sent through its template mapping for this gateway.
    /// </summary>
    private async Task<Result<SmsDispatchResult>> SendThroughAsync(
        SmsMessage message, ResolvedSmsGateway gateway, CancellationToken cancellationToken)
    {
        // The number is checked per gateway, so an unparseable recipient yields the same
        // invalid_number refusal from every gateway in the chain.
        if (!SmsPhoneNumbers.TryNormalize(message.Recipient, out SmsPhoneNumber recipient))
        {
            return Result.Failure<SmsDispatchResult>(new Error("invalid_number", "شمارهٔ ذخیره\u200Cشده معتبر نیست."));
        }

        if (string.IsNullOrWhiteSpace(message.TemplateCode))
        {
            if (!gateway.Provider.Descriptor.Supports(SmsProviderCapabilities.SendText))
            {
                return Result.Failure<SmsDispatchResult>(SmsErrors.NotSupported("ارسال متن آزاد"));
            }

            return await gateway.Provider.SendTextAsync(
                    gateway.Settings,
                    new SmsTextDispatch { Recipients = [recipient], Text = message.Text ?? string.Empty },
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (!gateway.Provider.Descriptor.Supports(SmsProviderCapabilities.SendTemplate))
        {
            return Result.Failure<SmsDispatchResult>(SmsErrors.NotSupported("ارسال با قالب"));
        }

        SmsTemplateMapping? mapping = await _mappings
            .FindAsync(message.TemplateCode, gateway.Config.Id, cancellationToken)
            .ConfigureAwait(false);
        // A missing mapping for one gateway only fails that attempt; the chain still moves on to
        // the next gateway, which may have its own mapping.
        if (mapping is null)
        {
            // Refused, and NOT retryable — no amount of waiting creates the mapping on its own.
            return Result.Failure<SmsDispatchResult>(SmsErrors.TemplateNotMapped(message.TemplateCode));
        }

        // The provider template id is set before the send, so a failed attempt leaves it on the
        // row. A later gateway's mapping overwrites it.
        message.ProviderTemplateId = mapping.ProviderTemplateId;

        return await gateway.Provider.SendTemplateAsync(
                gateway.Settings,
                new SmsTemplateDispatch
                {
                    Recipient = recipient,
                    ProviderTemplateId = mapping.ProviderTemplateId,
                    Parameters = ReadParameters(message.ParametersJson),
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Records a confirmed enqueue, with the provider's real identifiers and cost.</summary>
    private async Task<Result> SucceedAsync(
        SmsMessage message, ResolvedSmsGateway gateway, SmsDispatchResult dispatch, CancellationToken cancellationToken)
    {
        message.Status = SmsMessageStatus.Sent;
        message.SentOnUtc = _clock.UtcNow;
        message.ProviderConfigId = gateway.Config.Id;
        message.ProviderId = gateway.Config.ProviderId;
        // Missing identifiers are truncated as empty strings first and turned into null below, so
        // the row never stores an empty id.
        message.ProviderMessageId = SmsProviderConfigService.Truncate(dispatch.ProviderMessageId ?? string.Empty, 128);
        message.BatchId = SmsProviderConfigService.Truncate(dispatch.BatchId ?? string.Empty, 128);
        // The provider's cost is stored as given, including null when it reports none.
        message.Cost = dispatch.Cost;
        // Delivered here records that the provider accepted the message, not a handset receipt.
        message.DeliveryState = SmsDeliveryState.Delivered; // the provider enqueued it
        message.ErrorCode = null;
        message.ErrorMessage = null;

        if (message.ProviderMessageId.Length == 0)
        {
            message.ProviderMessageId = null;
        }

        if (message.BatchId.Length == 0)
        {
            message.BatchId = null;
        }

        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Marks a message permanently failed with a reason. Used for refusals and for anything that ages past its
    /// retry window — a rejection never retries once here.
    /// </summary>
    private async Task<Result> FailAsync(SmsMessage message, Error error, CancellationToken cancellationToken)
    {
        message.Status = SmsMessageStatus.Failed;
        message.ErrorCode = error.Code;
        message.ErrorMessage = SmsProviderConfigService.Truncate(error.Message, 1000);

        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return Result.Failure(error);
    }

    /// <summary>Simulates a successful send for test-mode operation, with a clear diagnostic note.</summary>
    private async Task<Result> SimulateAsync(SmsMessage message, CancellationToken cancellationToken)
    {
        MarkSimulated(message);

        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "SMS {MessageId} to {Recipient} was not sent: the site is in SMS test mode.",
            message.Id, SmsPhoneNumbers.Mask(message.Recipient));
        return Result.Success();
    }

    /// <summary>Whether the message has sat undeliverable longer than the configured retry window.</summary>
    private bool IsExpired(SmsMessage message, SmsSettings options)
    {
        // Only a critical message (OTP, password reset, two-factor code) ages out, once it is older than the
        // configured critical window measured from its schedule time or creation.
        if (message.Priority == SmsPriority.Critical)
        {
            // Age runs from the scheduled time when there is one, otherwise from creation. For
            // example, with CriticalMaxAgeMinutes of 10, a message scheduled for 12:00 expires
            // after 12:10, and exactly 10 minutes does not yet count.
            TimeSpan criticalAge = _clock.UtcNow - (message.ScheduledForUtc ?? message.CreatedOnUtc);
            return criticalAge > TimeSpan.FromMinutes(options.CriticalMaxAgeMinutes);
        }

        // Non-critical messages never expire here, whatever their age.
        return false;
    }

    /// <summary>Reads the stored template parameter bindings; a blank or malformed blob yields none.</summary>
    private static IReadOnlyList<SmsParameterValue> ReadParameters(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            // A JSON null literal deserializes to null and also yields an empty list.
            return JsonSerializer.Deserialize<List<SmsParameterValue>>(json, Json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
