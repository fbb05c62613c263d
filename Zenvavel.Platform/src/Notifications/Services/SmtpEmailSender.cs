/*
 * Sends an EmailMessage over SMTP using stored email settings and a password from the secret
 * provider. When settings are incomplete, it only logs the recipients and subject and still
 * reports success. SMTP errors, bad addresses and invalid operations are logged and returned as an
 * email.send_failed failure; any other exception propagates to the caller.
 */
using System.Net;
using System.Net.Mail;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Notifications.Services;

internal sealed class SmtpEmailSender(
    ISettingsService settingsService,
    ISecretProvider secretProvider,
    ILogger<SmtpEmailSender> logger) : IEmailSender
{
    public async Task<Result> SendAsync(EmailMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);

        var settings = await settingsService.GetAsync<EmailSettings>(cancellationToken).ConfigureAwait(false);
        // The Result is the same whether the message was sent or only logged, so callers cannot
        // tell the two apart.
        if (!settings.IsConfigured)
        {
            logger.LogInformation("SMTP is not configured; email to {Recipients} \"{Subject}\" was logged only.", string.Join(", ", message.To), message.Subject);
            return Result.Success();
        }

        try
        {
            // FromOverride replaces only the address; the display name always comes from settings.
            // A malformed address throws FormatException, which the filter below catches.
            using var mail = new MailMessage
            {
                From = new MailAddress(message.FromOverride ?? settings.FromAddress, settings.FromName),
                Subject = message.Subject,
                Body = message.HtmlBody,
                IsBodyHtml = true,
            };

            foreach (var recipient in message.To)
            {
                mail.To.Add(recipient);
            }

            if (!string.IsNullOrEmpty(message.ReplyTo))
            {
                mail.ReplyToList.Add(message.ReplyTo);
            }

            using var client = new SmtpClient(settings.Host, settings.Port)
            {
                EnableSsl = settings.UseSsl,
            };

            // Credentials are attached only when both the user name and the secret are non-empty.
            // Otherwise the client connects without authentication.
            var password = secretProvider.GetSecret("Email:Password");
            if (!string.IsNullOrEmpty(settings.UserName) && !string.IsNullOrEmpty(password))
            {
                client.Credentials = new NetworkCredential(settings.UserName, password);
            }

            await client.SendMailAsync(mail, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception exception) when (exception is SmtpException or InvalidOperationException or FormatException)
        {
            logger.LogError(exception, "Failed to send email to {Recipients}.", string.Join(", ", message.To));
            return Result.Failure(new Error("email.send_failed", "Failed to send the email."));
        }
    }
}
