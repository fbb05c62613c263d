/*
 * Reports whether outgoing email is ready by reading the stored email settings. It returns
 * Configured when they are complete, and otherwise Missing with a Persian message for the
 * operator.
 */
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Notifications.Services;

internal sealed class EmailDeliveryStatusProvider(
    ISettingsService settings,
    ILogger<EmailDeliveryStatusProvider> logger) : IEmailDeliveryStatusProvider
{
    public async Task<EmailDeliveryStatus> GetAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var email = await settings.GetAsync<EmailSettings>(cancellationToken).ConfigureAwait(false);
            if (email.IsConfigured)
            {
                return EmailDeliveryStatus.Configured;
            }

            // A blank host is reported first. Any other unconfigured state gets the sender-address
            // message, so a missing host and a missing sender together produce only the host
            // message.
            return EmailDeliveryStatus.Missing(string.IsNullOrWhiteSpace(email.Host)
                ? "میزبان SMTP تنظیم نشده است."
                : "آدرس فرستندهٔ ایمیل تنظیم نشده است.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation still propagates. Any other failure while reading settings is logged
            // and becomes a Missing status instead of an exception.
            logger.LogWarning(exception, "The email readiness check failed.");
            return EmailDeliveryStatus.Missing("وضعیت تنظیمات ایمیل خوانده نشد.");
        }
    }
}
