/*
 * Builds a registration confirmation email and queues it as a background job instead of sending it
 * inline. CheckReadinessAsync asks the first registered email delivery status provider whether
 * email is configured. SendAsync takes the subject and HTML body templates from settings, falling
 * back to built-in defaults when they are blank, and fills the `{{…}}` placeholders with the
 * message values. A success result only means the job was enqueued, so later delivery failures
 * never reach the caller.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Security.Registration;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Messaging;
using System.Text.Encodings.Web;

namespace Zenvavel.Platform.Features.Identity.Services;

internal sealed class EmailRegistrationConfirmationSender(
    IJobService jobs,
    ISettingsService settings,
    IEnumerable<IEmailDeliveryStatusProvider> deliveryStatus) : IRegistrationConfirmationSender
{
    /// <summary>
    /// Fallback HTML body used when the configured body is null or whitespace. It uses only the
    /// site, name, link and hours placeholders.
    /// </summary>
    internal const string DefaultBody =
        """
        <div dir="rtl" style="font-family:Tahoma,Arial,sans-serif;line-height:2;">
          <p>{{name}} عزیز، خوش آمدید.</p>
          <p>برای تکمیل ثبت‌نام خود در {{site}} روی پیوند زیر بزنید.</p>
          <p><a href="{{link}}">تأیید و فعال‌سازی حساب</a></p>
          <p>این پیوند تا {{hours}} ساعت معتبر است و فقط یک بار کار می‌کند.</p>
          <p>اگر شما ثبت‌نام نکرده‌اید، این پیام را نادیده بگیرید؛ بدون باز کردن این پیوند هیچ حسابی فعال نمی‌شود.</p>
        </div>
        """;

    /// <summary>
    /// Only the first registered provider is consulted. With none registered, the channel always
    /// reports not ready.
    /// </summary>
    private readonly IEmailDeliveryStatusProvider? _deliveryStatus
        = deliveryStatus.FirstOrDefault();

    public string ChannelKey => "email";

    public async Task<RegistrationChannelReadiness> CheckReadinessAsync(CancellationToken cancellationToken = default)
    {
        if (_deliveryStatus is null)
        {
            return RegistrationChannelReadiness.NotReady("سرویس ایمیل روی این نصب در دسترس نیست.");
        }

        EmailDeliveryStatus status = await _deliveryStatus.GetAsync(cancellationToken).ConfigureAwait(false);
        if (status.IsConfigured)
        {
            return RegistrationChannelReadiness.Ready;
        }

        // Falls back to a fixed message when the provider gives no reason.
        return RegistrationChannelReadiness.NotReady(status.Reason ?? "تنظیمات ایمیل کامل نیست.");
    }

    public async Task<Result> SendAsync(RegistrationConfirmationMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);

        // A missing link fails before settings are read or anything is queued.
        if (string.IsNullOrWhiteSpace(message.ConfirmationUrl))
        {
            return Result.Failure(RegistrationConfirmationErrors.NotSent);
        }

        RegistrationConfirmationSettings settingsValue = await settings.GetAsync<RegistrationConfirmationSettings>(cancellationToken).ConfigureAwait(false);
        // Values for the HTML body are HTML-encoded. Hours use integer division with a floor of 1,
        // so 90 minutes gives 1, 30 minutes gives 1 instead of 0, and 1440 minutes gives 24.
        Dictionary<string, string> tokens = new(StringComparer.Ordinal)
        {
            ["site"] = HtmlEncoder.Default.Encode(message.SiteName),
            ["name"] = HtmlEncoder.Default.Encode(message.DisplayName),
            ["link"] = HtmlEncoder.Default.Encode(message.ConfirmationUrl),
            ["minutes"] = PersianDate.ToPersianDigits(message.ExpiresInMinutes.ToString()),
            ["hours"] = PersianDate.ToPersianDigits(Math.Max(message.ExpiresInMinutes / 60, 1).ToString()),
        };

        // The subject is plain text, so a copy of the tokens replaces the encoded site, name and
        // link with the raw values.
        string subject = Render(string.IsNullOrWhiteSpace(settingsValue.EmailSubject) ? "تأیید ثبت‌نام در {{site}}" : settingsValue.EmailSubject, new Dictionary<string, string>(tokens, StringComparer.Ordinal)
        {
            ["site"] = message.SiteName,
            ["name"] = message.DisplayName,
            ["link"] = message.ConfirmationUrl,
        });
        // The null-forgiving operator is sound because the whitespace check already ruled out
        // null.
        string body = Render(string.IsNullOrWhiteSpace(settingsValue.EmailBodyHtml) ? DefaultBody : settingsValue.EmailBodyHtml!, tokens);

        jobs.Enqueue<SendEmailJob, SendEmailJobArgs>(SendEmailJobArgs.From(new EmailMessage([message.Destination], subject, body)));
        return Result.Success();
    }

    /// <summary>
    /// Replaces each token in turn with an ordinal match. Placeholders with no matching token stay
    /// in the output unchanged.
    /// </summary>
    private static string Render(string template, IReadOnlyDictionary<string, string> tokens)
    {
        string rendered = template;
        foreach ((string name, string value) in tokens)
        {
            rendered = rendered.Replace("{{" + name + "}}", value, StringComparison.Ordinal);
        }

        return rendered;
    }
}
