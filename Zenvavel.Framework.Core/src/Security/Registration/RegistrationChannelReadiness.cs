namespace Zenvavel.Framework.Core.Security.Registration;

/// <summary>Whether a confirmation channel can deliver now, and why not.</summary>
public sealed record RegistrationChannelReadiness
{
    private RegistrationChannelReadiness(bool isReady, string? reason)
    {
        IsReady = isReady;
        Reason = reason;
    }

    public static RegistrationChannelReadiness Ready { get; } = new(true, null);

    public bool IsReady { get; }

    /// <summary>Why the channel is not ready; null when it is.</summary>
    public string? Reason { get; }

    public static RegistrationChannelReadiness NotReady(string reason) => new(false, reason);
}
