namespace Zenvavel.Framework.Core.Api;

/// <summary>The API's connection rules as the request pipeline reads them.</summary>
public sealed record ApiSecurityPolicy
{
    public bool CorsEnabled { get; init; }

    /// <summary>Origins in the form <c>scheme://host[:port]</c>.</summary>
    public IReadOnlyList<string> AllowedOrigins { get; init; } = [];

    public bool AllowCredentials { get; init; }

    public int PreflightMaxAgeSeconds { get; init; }

    public int RateLimitPermitsPerMinute { get; init; } = 60;

    /// <summary>Addresses and CIDR ranges allowed to call the API; empty allows every address.</summary>
    public IReadOnlyList<string> AllowedIpAddresses { get; init; } = [];

    public bool RefreshTokensEnabled { get; init; }

    public TimeSpan RefreshTokenLifetime { get; init; } = TimeSpan.FromDays(30);

    public TimeSpan RefreshSessionMaxLifetime { get; init; } = TimeSpan.FromDays(90);

    public int MaxActiveRefreshTokensPerUser { get; init; } = 10;
}
