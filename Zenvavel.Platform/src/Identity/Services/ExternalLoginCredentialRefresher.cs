using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Security.ExternalAuth;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Rebuilds the cached external sign-in credentials from <see cref="ExternalAuthSettings"/> and the
/// deployment configuration fallback, then signals the cache boundaries.
///
/// This replaces the cached value and resets the affected options caches; the schemes and
/// handlers stay registered.
/// </summary>
public sealed class ExternalLoginCredentialRefresher
{
    private readonly ISettingsService settings;
    private readonly IExternalLoginProviderCatalog catalog;
    private readonly ExternalLoginCredentialCache cache;
    private readonly ISettingsSecretProtector secretProtector;
    private readonly ISecretProvider secretProvider;
    private readonly IConfiguration configuration;
    private readonly System.Collections.Generic.IEnumerable<IExternalLoginOptionsCacheResetter> resetters;
    private readonly Microsoft.Extensions.Logging.ILogger<ExternalLoginCredentialRefresher> logger;

    public ExternalLoginCredentialRefresher(
        ISettingsService settings,
        IExternalLoginProviderCatalog catalog,
        ExternalLoginCredentialCache cache,
        ISettingsSecretProtector secretProtector,
        ISecretProvider secretProvider,
        IConfiguration configuration,
        System.Collections.Generic.IEnumerable<IExternalLoginOptionsCacheResetter> resetters,
        Microsoft.Extensions.Logging.ILogger<ExternalLoginCredentialRefresher> logger)
    {
        this.settings = settings;
        this.catalog = catalog;
        this.cache = cache;
        this.secretProtector = secretProtector;
        this.secretProvider = secretProvider;
        this.configuration = configuration;
        this.resetters = resetters;
        this.logger = logger;
    }

    /// <summary>
    /// Configuration key for the non-secret client identifier; for "Google" it is
    /// "Zenvavel:Authentication:Google:ClientId".
    /// </summary>
    public static string ClientIdConfigurationKey(string scheme)
    {
        return "Zenvavel:Authentication:" + scheme + ":ClientId";
    }

    /// <summary>
    /// Secret-provider key for the client secret, without the "Zenvavel:" prefix; for "Google" it
    /// is "Authentication:Google:ClientSecret".
    /// </summary>
    public static string ClientSecretSecretKey(string scheme)
    {
        return "Authentication:" + scheme + ":ClientSecret";
    }

    public async System.Threading.Tasks.Task RefreshAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var stored = await settings.GetAsync<ExternalAuthSettings>(cancellationToken).ConfigureAwait(false);
        // One entry per catalog provider, in catalog order, so the snapshot covers every scheme
        // even when none is configured.
        var resolved = new System.Collections.Generic.List<ExternalLoginCredential>(catalog.All.Count);

        foreach (var descriptor in catalog.All)
        {
            resolved.Add(Resolve(descriptor.Scheme, stored));
        }

        // The snapshot must be in the cache before the resetters run, or a handler could rebind
        // its options from the previous credentials.
        cache.Set(new ExternalLoginCredentialSnapshot(resolved));

        foreach (var resetter in resetters)
        {
            resetter.Reset();
        }

        // Only usable credentials are listed; an empty result is logged as "(none)" rather than an
        // empty string.
        var usable = resolved.Where(credential => credential.IsUsable).Select(credential => credential.Scheme);
        logger.LogInformation(
            "External sign-in credentials refreshed. Usable providers: {Providers}.",
            string.Join(", ", usable) is { Length: > 0 } names ? names : "(none)");
    }

    private ExternalLoginCredential Resolve(string scheme, ExternalAuthSettings stored)
    {
        // 1. Stored settings: non-secret columns plus a protected secret.
        var entered = stored.FindProvider(scheme);
        // Stored settings win only when both the identifier and the unprotected secret are
        // non-blank; one half alone falls through to configuration.
        var clientId = entered?.ClientId?.Trim();
        var clientSecret = secretProtector.Unprotect(entered?.ProtectedClientSecret);
        if (!string.IsNullOrWhiteSpace(clientId) && !string.IsNullOrWhiteSpace(clientSecret))
        {
            return new ExternalLoginCredential(
                scheme,
                clientId!,
                clientSecret!,
                Enabled: entered?.Enabled ?? false,
                FromConfiguration: false);
        }

        // 2. Non-secret client identifier from configuration plus the secret from the secret provider.
        var configuredClientId = configuration[ClientIdConfigurationKey(scheme)]?.Trim();
        var configuredClientSecret = secretProvider.GetSecret(ClientSecretSecretKey(scheme));
        // A configured credential defaults to enabled when no stored entry exists, whereas a
        // stored credential defaults to disabled.
        if (!string.IsNullOrWhiteSpace(configuredClientId) && !string.IsNullOrWhiteSpace(configuredClientSecret))
        {
            return new ExternalLoginCredential(
                scheme,
                configuredClientId!,
                configuredClientSecret!,
                Enabled: entered?.Enabled ?? true,
                FromConfiguration: true);
        }

        // No credential: an empty, disabled entry.
        return new ExternalLoginCredential(
            scheme,
            string.Empty,
            string.Empty,
            Enabled: false,
            FromConfiguration: false);
    }
}
