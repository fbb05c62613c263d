namespace Zenvavel.Framework.Core.Api;

/// <summary>A new API session for a user, optionally bound to a device.</summary>
public sealed class ApiSessionRequest
{
    public required Guid UserId { get; init; }

    /// <summary>The session was authenticated with a second factor.</summary>
    public bool MultiFactor { get; init; }

    public ApiDeviceBinding? Device { get; init; }
}
