namespace Zenvavel.Framework.Core.Api;

/// <summary>An issued access token, with the refresh token issued beside it when refresh tokens are enabled.</summary>
public sealed record ApiTokenResult(string AccessToken, string TokenType, DateTimeOffset ExpiresOn, int ExpiresIn)
{
    public string? RefreshToken { get; init; }

    public DateTimeOffset? RefreshTokenExpiresOn { get; init; }
}
