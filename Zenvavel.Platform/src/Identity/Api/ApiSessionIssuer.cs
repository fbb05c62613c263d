using Microsoft.AspNetCore.Http;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Api;

/// <summary>
/// API sessions for callers outside the account controllers (the mobile app): issues through
/// <see cref="ApiTokenFactory"/> and rotates through <see cref="ApiRefreshTokenService"/>.
/// </summary>
internal sealed class ApiSessionIssuer(
    Microsoft.AspNetCore.Identity.UserManager<AppUser> userManager,
    ApiTokenFactory tokens,
    ApiRefreshTokenService refreshTokens,
    IHttpContextAccessor httpContextAccessor) : IApiSessionIssuer
{
    public async Task<ApiSessionResult> IssueAsync(ApiSessionRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // An inactive user is refused the same way as a missing one, as UserNotFound.
        var user = await userManager.FindByIdAsync(request.UserId.ToString()).ConfigureAwait(false);
        if (user is null || !user.IsActive)
        {
            return ApiSessionResult.Failed(ApiSessionFailure.UserNotFound);
        }

        // A fresh issue passes no family id and no absolute expiry.
        return await CreateAsync(user, request.MultiFactor, null, null, request.Device, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<ApiSessionResult> RefreshAsync(
        string refreshToken,
        ApiDeviceBinding? device,
        CancellationToken cancellationToken = default)
    {
        var redemption = await refreshTokens.RedeemAsync(refreshToken, cancellationToken).ConfigureAwait(false);
        if (!redemption.Succeeded || redemption.User is null)
        {
            // Any failure not listed, including a null one, maps to InvalidToken.
            return ApiSessionResult.Failed(redemption.Failure switch
            {
                RefreshTokenFailure.Reused => ApiSessionFailure.TokenReused,
                RefreshTokenFailure.SessionExpired => ApiSessionFailure.SessionExpired,
                RefreshTokenFailure.AccountUnavailable => ApiSessionFailure.UserNotFound,
                _ => ApiSessionFailure.InvalidToken,
            });
        }

        // The presented token is already spent, so a session presented by another device ends here
        // with its whole family.
        if (redemption.DeviceId != device?.DeviceId)
        {
            // Also runs when only one side has a device id: a token bound to a device but
            // presented without one ends its family.
            await refreshTokens.RevokeFamilyAsync(redemption.FamilyId, "device-mismatch", cancellationToken)
                .ConfigureAwait(false);
            return ApiSessionResult.Failed(ApiSessionFailure.DeviceMismatch);
        }

        // Rotation carries over the family id and the original absolute expiry instead of starting
        // a new one.
        return await CreateAsync(
                redemption.User,
                redemption.MultiFactor,
                redemption.FamilyId,
                redemption.AbsoluteExpiresAtUtc,
                device,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public Task<int> RevokeDeviceSessionsAsync(Guid deviceId, string reason, CancellationToken cancellationToken = default)
        => refreshTokens.RevokeAllForDeviceAsync(deviceId, reason, cancellationToken);

    private async Task<ApiSessionResult> CreateAsync(
        AppUser user,
        bool multiFactor,
        Guid? familyId,
        DateTime? absoluteExpiresAtUtc,
        ApiDeviceBinding? device,
        CancellationToken cancellationToken)
    {
        var token = await tokens.CreateAsync(
                user,
                multiFactor,
                familyId,
                absoluteExpiresAtUtc,
                httpContextAccessor.HttpContext,
                device,
                cancellationToken)
            .ConfigureAwait(false);
        // A null token from the factory is reported as UserNotFound.
        return token is null
            ? ApiSessionResult.Failed(ApiSessionFailure.UserNotFound)
            : ApiSessionResult.Success(token);
    }
}
