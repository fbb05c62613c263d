namespace Zenvavel.Framework.Core.Api;

/// <summary>What an access token is issued for.</summary>
public sealed class ApiTokenRequest
{
    public required Guid UserId { get; init; }

    public required string UserName { get; init; }

    public string? Email { get; init; }

    public IReadOnlyList<string> Roles { get; init; } = [];

    /// <summary>Extra claims, added after the standard ones.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Claims { get; init; } = [];

    /// <summary>Overrides the configured lifetime when set.</summary>
    public TimeSpan? Lifetime { get; init; }
}
