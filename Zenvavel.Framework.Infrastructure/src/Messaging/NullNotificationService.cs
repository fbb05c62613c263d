using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Messaging;

namespace Zenvavel.Framework.Infrastructure.Messaging;

/// <summary>The notification service used while no template store is registered: nothing is rendered or queued, and the skip is logged.</summary>
public sealed class NullNotificationService(ILogger<NullNotificationService> logger) : INotificationService
{
    public Task<Result> SendEmailAsync(string templateKey, string toEmail, IReadOnlyDictionary<string, string>? tokens = null,
        string? culture = null, CancellationToken cancellationToken = default)
    {
        logger.LogWarning("No notification service is registered; notification {TemplateKey} to {Recipient} was not sent.", templateKey, toEmail);
        return Task.FromResult(Result.Success());
    }
}
