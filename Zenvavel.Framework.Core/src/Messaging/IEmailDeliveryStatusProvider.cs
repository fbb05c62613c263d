using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Messaging;

/// <summary>Whether the site can send e-mail and, if not, why.</summary>
public interface IEmailDeliveryStatusProvider
{
    Task<EmailDeliveryStatus> GetAsync(CancellationToken cancellationToken = default);
}
