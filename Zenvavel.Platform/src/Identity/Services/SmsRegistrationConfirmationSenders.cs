/*
 * Sends registration confirmations by SMS as two strategies, one carrying a link and one carrying
 * a code, on top of a shared base. The base uses each subclass's TemplateCode both for the
 * readiness lookup with the first SMS delivery status provider and for the send request. A
 * subclass validates its own required value and builds its template parameters. When that value is
 * missing, it returns NotSent without calling the SMS service. Unlike the email channel, the send
 * happens inline and the SMS service's error is passed back to the caller.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Security.Registration;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>Shared support code for both SMS strategies.</summary>
internal abstract class SmsRegistrationConfirmationSenderBase(
    ISmsService sms,
    IEnumerable<ISmsDeliveryStatusProvider> deliveryStatus)
{
    /// <summary>
    /// Only the first provider is used. With none registered, both strategies always report not
    /// ready.
    /// </summary>
    private readonly ISmsDeliveryStatusProvider? _deliveryStatus = deliveryStatus.FirstOrDefault();

    /// <summary>
    /// The readiness check and the send both read this value, so each strategy is checked against
    /// the template it actually sends with.
    /// </summary>
    protected abstract string TemplateCode { get; }

    /// <summary>Checks whether the registration template can actually send.</summary>
    public async Task<RegistrationChannelReadiness> CheckReadinessAsync(CancellationToken cancellationToken = default)
    {
        if (_deliveryStatus is null)
        {
            return RegistrationChannelReadiness.NotReady("سرویس پیامک روی این نصب در دسترس نیست.");
        }

        // Readiness is checked per template, so one strategy can be ready while the other is not.
        SmsDeliveryStatus status = await _deliveryStatus.GetAsync(TemplateCode, cancellationToken).ConfigureAwait(false);
        return status.IsConfigured
            ? RegistrationChannelReadiness.Ready
            : RegistrationChannelReadiness.NotReady(status.Reason ?? "درگاه پیامک آماده نیست.");
    }

    protected async Task<Result> SendTemplateAsync(
        RegistrationConfirmationMessage message,
        IReadOnlyList<SmsParameterValue> parameters,
        CancellationToken cancellationToken)
    {
        // Builds one request per message with a single recipient. The user id is stored both as
        // UserId and as the string RelatedId under a fixed related type.
        Result<SmsReceipt> result = await sms.SendAsync(new SmsSendRequest
        {
            Recipients = [message.Destination],
            TemplateCode = TemplateCode,
            Parameters = parameters,
            Priority = SmsPriority.High,
            BypassSuppression = true,
            UserId = message.UserId,
            RelatedType = "registration-confirmation",
            RelatedId = message.UserId.ToString(),
            Culture = message.Culture,
        }, cancellationToken).ConfigureAwait(false);

        // The receipt is dropped and only success or the original error is kept.
        return result.IsSuccess ? Result.Success() : Result.Failure(result.Error);
    }

}

/// <summary>Confirmation-link SMS using the registration link template.</summary>
internal sealed class SmsLinkRegistrationConfirmationSender(
    ISmsService sms,
    IEnumerable<ISmsDeliveryStatusProvider> deliveryStatus)
    : SmsRegistrationConfirmationSenderBase(sms, deliveryStatus), IRegistrationConfirmationSender
{
    public string ChannelKey => "sms-link";
    /// <summary>
    /// The channel key and the template code are separate identifiers; the key names the strategy
    /// and the code names the SMS template.
    /// </summary>
    protected override string TemplateCode => "auth.register.link";

    public Task<Result> SendAsync(RegistrationConfirmationMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The SMS service is called only when a non-blank link exists. Otherwise an already
        // completed failed task is returned.
        return !string.IsNullOrWhiteSpace(message.ConfirmationUrl)
            ? SendTemplateAsync(
                message,
                [
                    new SmsParameterValue("site", message.SiteName),
                    new SmsParameterValue("link", message.ConfirmationUrl),
                ],
                cancellationToken)
            : Task.FromResult(Result.Failure(RegistrationConfirmationErrors.NotSent));
    }
}

/// <summary>Confirmation-code SMS using the registration code template.</summary>
internal sealed class SmsCodeRegistrationConfirmationSender(
    ISmsService sms,
    IEnumerable<ISmsDeliveryStatusProvider> deliveryStatus)
    : SmsRegistrationConfirmationSenderBase(sms, deliveryStatus), IRegistrationConfirmationSender
{
    public string ChannelKey => "sms-code";
    protected override string TemplateCode => "auth.register.code";

    public Task<Result> SendAsync(RegistrationConfirmationMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Both the code and the expiry minutes are converted to Persian digits before sending. For
        // example, a ten-minute expiry is sent as the Persian-digit form of "10".
        return !string.IsNullOrWhiteSpace(message.Code)
            ? SendTemplateAsync(
                message,
                [
                    new SmsParameterValue("code", PersianDate.ToPersianDigits(message.Code)),
                    new SmsParameterValue("minutes", PersianDate.ToPersianDigits(message.ExpiresInMinutes.ToString())),
                ],
                cancellationToken)
            : Task.FromResult(Result.Failure(RegistrationConfirmationErrors.NotSent));
    }
}
