using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Messaging;

namespace Zenvavel.Framework.Infrastructure.Messaging;

/// <summary>The stored form of an <see cref="EmailMessage"/> a <see cref="SendEmailJob"/> sends.</summary>
public sealed record SendEmailJobArgs(
    IReadOnlyList<string> To,
    string Subject,
    string HtmlBody,
    string? TextBody,
    string? FromOverride,
    string? ReplyTo)
{
    public static SendEmailJobArgs From(EmailMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return new SendEmailJobArgs([.. message.To], message.Subject, message.HtmlBody,
            message.TextBody, message.FromOverride, message.ReplyTo);
    }

    public EmailMessage ToMessage() => new(To, Subject, HtmlBody)
    {
        TextBody = TextBody,
        FromOverride = FromOverride,
        ReplyTo = ReplyTo,
    };
}

/// <summary>
/// Sends a queued e-mail through the site's <see cref="IEmailSender"/>. A refused send throws, so
/// the job store retries it and records the failure.
/// </summary>
[JobName("messaging.email.send")]
[JobDisplayName("ارسال ایمیل")]
public sealed class SendEmailJob(IEmailSender sender) : IJob<SendEmailJobArgs>
{
    public async Task ExecuteAsync(SendEmailJobArgs args, IJobContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(args);
        var sent = await sender.SendAsync(args.ToMessage(), cancellationToken).ConfigureAwait(false);
        if (sent.IsFailure)
        {
            throw new InvalidOperationException($"E-mail to {string.Join(", ", args.To)} was not sent: {sent.Error.Message}");
        }
    }
}
