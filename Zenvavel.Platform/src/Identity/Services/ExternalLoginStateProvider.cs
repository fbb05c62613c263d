/*
 * Builds the login-link state of each external sign-in provider by pairing its catalog descriptor
 * with the credential found under the same scheme in the cached snapshot. Both lookups read
 * cache.Current synchronously and return an already-completed task, and the cancellation token is
 * never consulted.
 */
using Zenvavel.Framework.Core.Security.ExternalAuth;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Reports external sign-in provider state from the most recently refreshed credentials.
/// Reads are synchronous over the cached snapshot, so a rendering request never awaits a
/// database round-trip just to build the login links.
/// </summary>
internal sealed class ExternalLoginStateProvider : IExternalLoginStateProvider
{
    private readonly IExternalLoginProviderCatalog catalog;
    private readonly ExternalLoginCredentialCache cache;

    public ExternalLoginStateProvider(IExternalLoginProviderCatalog catalog, ExternalLoginCredentialCache cache)
    {
        this.catalog = catalog;
        this.cache = cache;
    }

    public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<ExternalLoginProviderState>> GetStatesAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var snapshot = cache.Current;
        var states = new System.Collections.Generic.List<ExternalLoginProviderState>();

        // Output keeps catalog order, and a null from snapshot.Find still yields an entry, with
        // every flag false.
        states.AddRange(System.Linq.Enumerable.Select(catalog.All, descriptor => Build(descriptor, snapshot.Find(descriptor.Scheme))));
        return System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyList<ExternalLoginProviderState>>(states.AsReadOnly());
    }

    public System.Threading.Tasks.Task<ExternalLoginProviderState?> GetStateAsync(string scheme, System.Threading.CancellationToken cancellationToken = default)
    {
        // A scheme with no catalog descriptor yields a null state, not an exception.
        var descriptor = catalog.Find(scheme);
        return System.Threading.Tasks.Task.FromResult<ExternalLoginProviderState?>(
            descriptor is null ? null : Build(descriptor, cache.Current.Find(descriptor.Scheme)));
    }

    /// <summary>
    /// IsConfigured needs both values non-blank, so ClientId "abc" with a blank ClientSecret gives
    /// false; IsEnabled and IsFromConfiguration are copied from the credential independently.
    /// </summary>
    private static ExternalLoginProviderState Build(ExternalLoginProviderDescriptor descriptor, ExternalLoginCredential? credential)
    {
        return new ExternalLoginProviderState
        {
            Descriptor = descriptor,
            IsConfigured = credential is not null
                && !string.IsNullOrWhiteSpace(credential.ClientId)
                && !string.IsNullOrWhiteSpace(credential.ClientSecret),
            IsEnabled = credential?.Enabled ?? false,
            IsFromConfiguration = credential?.FromConfiguration ?? false,
        };
    }
}
