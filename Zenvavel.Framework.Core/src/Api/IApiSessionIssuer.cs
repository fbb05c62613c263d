namespace Zenvavel.Framework.Core.Api;

/// <summary>Issues, refreshes and ends API sessions (an access token with a refresh token).</summary>
public interface IApiSessionIssuer
{
    Task<ApiSessionResult> IssueAsync(ApiSessionRequest request, CancellationToken cancellationToken = default);

    /// <summary>Redeems <paramref name="refreshToken"/>; a session bound to another device is refused.</summary>
    Task<ApiSessionResult> RefreshAsync(string refreshToken, ApiDeviceBinding? device, CancellationToken cancellationToken = default);

    /// <summary>Ends every session of the device and returns how many were ended.</summary>
    Task<int> RevokeDeviceSessionsAsync(Guid deviceId, string reason, CancellationToken cancellationToken = default);
}
