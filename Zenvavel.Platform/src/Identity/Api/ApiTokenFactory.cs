using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Api;

/// <summary>
/// Mints an access token for a user, stamped with the security-stamp fingerprint and the second-factor
/// assurance that <see cref="ApiTokenAssurance"/> checks, and a refresh token beside it when the policy
/// allows refresh tokens.
/// </summary>
public sealed class ApiTokenFactory(
    UserManager<AppUser> userManager,
    IApiTokenIssuer issuer,
    ApiRefreshTokenService refreshTokens,
    IApiSecurityPolicyAccessor security)
{
    /// <summary>
    /// Returns null when the account has no security stamp, since a token that cannot be tied to one could
    /// never be revoked.
    /// </summary>
    /// <param name="familyId">The refresh family to rotate within, or null to start a new session.</param>
    /// <param name="absoluteExpiresAtUtc">The session's hard limit to keep, or null for a full lifetime.</param>
    public async Task<ApiTokenResult?> CreateAsync(
        AppUser user,
        bool multiFactor,
        Guid? familyId,
        DateTime? absoluteExpiresAtUtc,
        HttpContext? httpContext,
        ApiDeviceBinding? device = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);

        var stamp = await userManager.GetSecurityStampAsync(user).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(stamp))
        {
            return null;
        }

        var fingerprint = ApiTokenAssurance.Fingerprint(stamp);
        var claims = new List<KeyValuePair<string, string>>
        {
            new(ApiTokenAssurance.SecurityStampFingerprintClaim, fingerprint),
        };
        if (multiFactor)
        {
            claims.Add(new("amr", "mfa"));
        }

        if (device is not null)
        {
            claims.Add(new("zenvavel:device_jkt", device.KeyThumbprint));
        }

        var roles = await userManager.GetRolesAsync(user).ConfigureAwait(false);
        var token = issuer.Issue(new ApiTokenRequest
        {
            UserId = user.Id,
            UserName = user.UserName ?? user.Id.ToString(),
            Email = user.Email,
            Roles = roles.ToList(),
            Claims = claims,
        });

        if (!security.Current.RefreshTokensEnabled)
        {
            return token;
        }

        var (refreshToken, refreshExpires) = await refreshTokens.IssueAsync(
                user.Id,
                fingerprint,
                multiFactor,
                familyId,
                absoluteExpiresAtUtc,
                httpContext?.Connection.RemoteIpAddress?.ToString(),
                httpContext?.Request.Headers.UserAgent.ToString(),
                device?.DeviceId,
                cancellationToken)
            .ConfigureAwait(false);

        return token with { RefreshToken = refreshToken, RefreshTokenExpiresOn = refreshExpires };
    }
}
