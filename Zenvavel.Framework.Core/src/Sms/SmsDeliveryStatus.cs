namespace Zenvavel.Framework.Core.Sms;

/// <summary>Whether the site can send SMS (a given template, when one is named) and, if not, why.</summary>
public sealed record SmsDeliveryStatus(bool IsConfigured, string? Reason)
{
    public static SmsDeliveryStatus Configured { get; } = new(true, null);

    public static SmsDeliveryStatus Missing(string reason) => new(false, reason);
}

public interface ISmsDeliveryStatusProvider
{
    Task<SmsDeliveryStatus> GetAsync(string? templateCode = null, CancellationToken cancellationToken = default);
}
