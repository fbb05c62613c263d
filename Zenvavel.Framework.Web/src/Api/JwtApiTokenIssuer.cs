/*
 * Builds an HMAC-SHA256-signed JSON Web Token for a user request, signed with the current key of
 * the shared ApiSigningKey and stamped with issuer and audience from options. Issue takes the
 * lifetime from the request or the configured minutes, gathers subject, token id, name, optional
 * email, roles and extra claims, and returns the token with its expiry and lifetime in seconds.
 */
using System.Security.Claims;

using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Framework.Web.Api;

/// <summary>
/// Signs access tokens with the host's <see cref="ApiSigningKey"/>. The same key validates them,
/// so a scaled-out deployment must give every node the same secret.
/// </summary>
public sealed class JwtApiTokenIssuer : IApiTokenIssuer
{
    private readonly ApiSigningKey _signingKey;
    private readonly ApiJwtOptions _options;

    public JwtApiTokenIssuer(ApiSigningKey signingKey, IOptions<ApiJwtOptions> options)
    {
        _signingKey = signingKey;
        // Options are read once here, so this issuer keeps the values present when it was built.
        _options = options.Value;
    }

    public ApiTokenResult Issue(ApiTokenRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var now = DateTimeOffset.UtcNow;
        // With no request lifetime and AccessTokenMinutes of 15, the token expires 15 minutes
        // after now.
        var lifetime = request.Lifetime ?? TimeSpan.FromMinutes(_options.AccessTokenMinutes);
        var expiresOn = now.Add(lifetime);

        var claims = new ClaimsIdentity();
        claims.AddClaim(new Claim(JwtRegisteredClaimNames.Sub, request.UserId.ToString()));
        claims.AddClaim(new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()));
        claims.AddClaim(new Claim(JwtRegisteredClaimNames.UniqueName, request.UserName));

        // A blank or whitespace email adds no email claim.
        if (!string.IsNullOrWhiteSpace(request.Email))
        {
            claims.AddClaim(new Claim(JwtRegisteredClaimNames.Email, request.Email));
        }
        foreach (var role in request.Roles)
        {
            claims.AddClaim(new Claim("role", role));
        }
        foreach (var (type, value) in request.Claims)
        {
            claims.AddClaim(new Claim(type, value));
        }

        // The signing key is read per call, so tokens issued after a rotation use the new key.
        var descriptor = new SecurityTokenDescriptor
        {
            Subject = claims,
            Issuer = _options.Issuer,
            Audience = _options.Audience,
            IssuedAt = now.UtcDateTime,
            NotBefore = now.UtcDateTime,
            Expires = expiresOn.UtcDateTime,
            SigningCredentials = new SigningCredentials(_signingKey.SecurityKey, SecurityAlgorithms.HmacSha256)
        };

        var accessToken = new JsonWebTokenHandler().CreateToken(descriptor);
        // The cast truncates fractional seconds: a 90.5-second lifetime reports 90.
        return new ApiTokenResult(accessToken, "Bearer", expiresOn, (int)lifetime.TotalSeconds);
    }
}
