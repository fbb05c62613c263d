/*
 * Settable defaults for issuing and validating access tokens, with the lifetime in whole minutes
 * and the tolerance in seconds.
 */
namespace Zenvavel.Framework.Core.Api;

/// <summary>Access-token options, bound from <c>Zenvavel:Api</c>.</summary>
public sealed class ApiJwtOptions
{
    public string Issuer { get; set; } = "Zenvavel";

    public string Audience { get; set; } = "Zenvavel.Api";

    public int AccessTokenMinutes { get; set; } = 60;

    public int ClockSkewSeconds { get; set; } = 30;

    public bool RequireHttpsMetadata { get; set; } = true;
}
