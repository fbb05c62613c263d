using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Messaging;

namespace Zenvavel.Framework.Infrastructure.Messaging;

/// <summary>The e-mail sender used while no transport is registered: it writes the message to the log instead of sending it.</summary>
public sealed class LoggingEmailSender(ILogger<LoggingEmailSender> logger) : IEmailSender
{
    public Task<Result> SendAsync(EmailMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        logger.LogWarning(
            "No e-mail transport is configured; e-mail to {Recipients} with subject {Subject} was logged, not sent.",
            string.Join(", ", message.To), message.Subject);
        return Task.FromResult(Result.Success());
    }
}
