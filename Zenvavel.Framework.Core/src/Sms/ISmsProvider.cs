/*
 * Describes one gateway kind. It exposes a descriptor and receives a configured gateway's stored
 * settings on every call instead of holding them. A send returns an SmsDispatchResult inside a
 * Result. The ProviderMessageId or RecipientMessageIds from that result are the ids later passed
 * to GetDeliveryReportsAsync. Credit and test calls take the same settings.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Sms;

/// <summary>An SMS gateway kind. Configured gateways pass their settings on each call.</summary>
public interface ISmsProvider
{
    SmsProviderDescriptor Descriptor { get; }

    Task<Result<SmsDispatchResult>> SendTemplateAsync(SmsProviderSettings settings, SmsTemplateDispatch dispatch,
        CancellationToken cancellationToken);

    Task<Result<SmsDispatchResult>> SendTextAsync(SmsProviderSettings settings, SmsTextDispatch dispatch,
        CancellationToken cancellationToken);

    /// <summary>Checks the settings against the gateway.</summary>
    Task<Result> TestAsync(SmsProviderSettings settings, CancellationToken cancellationToken);

    Task<Result<decimal>> GetCreditAsync(SmsProviderSettings settings, CancellationToken cancellationToken);

    Task<Result<IReadOnlyList<SmsDeliveryReport>>> GetDeliveryReportsAsync(SmsProviderSettings settings,
        IReadOnlyList<string> providerMessageIds, CancellationToken cancellationToken);
}
