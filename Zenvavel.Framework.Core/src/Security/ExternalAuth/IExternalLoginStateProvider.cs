namespace Zenvavel.Framework.Core.Security.ExternalAuth;

/// <summary>Reads the configuration state of the external sign-in identities.</summary>
public interface IExternalLoginStateProvider
{
    Task<IReadOnlyList<ExternalLoginProviderState>> GetStatesAsync(CancellationToken cancellationToken = default);

    /// <summary>The state of <paramref name="scheme"/>, or null for an unknown scheme.</summary>
    Task<ExternalLoginProviderState?> GetStateAsync(string scheme, CancellationToken cancellationToken = default);
}
