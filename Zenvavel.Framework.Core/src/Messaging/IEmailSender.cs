using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Messaging;

/// <summary>Sends e-mail through the site's configured transport.</summary>
public interface IEmailSender
{
    Task<Result> SendAsync(EmailMessage message, CancellationToken cancellationToken = default);
}
