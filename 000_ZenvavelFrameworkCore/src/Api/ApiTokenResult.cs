namespace Zenvavel.Framework.Core.Api;

/// <summary>An issued access token.</summary>
public sealed record ApiTokenResult(string AccessToken, string TokenType, DateTimeOffset ExpiresOn, int ExpiresIn);
