namespace Zenvavel.Framework.Core.Settings;

/// <summary>Whether e-mail can be sent, and what is missing when it cannot.</summary>
public sealed record EmailDeliveryStatus
{
    private EmailDeliveryStatus(bool isConfigured, string? reason)
    {
        IsConfigured = isConfigured;
        Reason = reason;
    }

    public static EmailDeliveryStatus Configured { get; } = new(true, null);

    public bool IsConfigured { get; }

    /// <summary>What is missing; null when configured.</summary>
    public string? Reason { get; }

    public static EmailDeliveryStatus Missing(string reason) => new(false, reason);
}
