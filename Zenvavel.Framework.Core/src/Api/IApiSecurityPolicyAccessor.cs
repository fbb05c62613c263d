namespace Zenvavel.Framework.Core.Api;

/// <summary>The live API security policy, read synchronously on every request.</summary>
public interface IApiSecurityPolicyAccessor
{
    ApiSecurityPolicy Current { get; }

    /// <summary>Reloads <see cref="Current"/> from the policy source.</summary>
    Task RefreshAsync(CancellationToken cancellationToken = default);
}
