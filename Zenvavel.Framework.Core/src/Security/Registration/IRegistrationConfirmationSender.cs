using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Security.Registration;

/// <summary>Delivers the confirmations of one channel.</summary>
public interface IRegistrationConfirmationSender
{
    /// <summary>The key of the channel it delivers for.</summary>
    string ChannelKey { get; }

    Task<RegistrationChannelReadiness> CheckReadinessAsync(CancellationToken cancellationToken = default);

    Task<Result> SendAsync(RegistrationConfirmationMessage message, CancellationToken cancellationToken = default);
}
