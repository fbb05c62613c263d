using System.Collections.Frozen;
using Zenvavel.Framework.Core.Security.ExternalAuth;

namespace Zenvavel.Framework.Infrastructure.Security;

/// <summary>
/// Collects every registered <see cref="IExternalLoginProvider"/> and indexes the sign-in identities they declare.
/// </summary>
/// <remarks>
/// <para>The providers are resolved as an enumerable, so every registration is discovered without this type
/// naming any of them. Creating this type validates the registrations: every declared identity must carry a
/// scheme and a valid registration source key, and a later registration of a scheme replaces an earlier one.
/// That turns a mistyped key into a startup failure rather than an action that is quietly unreachable at
/// runtime.</para>
/// </remarks>
internal sealed class ExternalLoginProviderCatalog : IExternalLoginProviderCatalog
{
    private readonly FrozenDictionary<string, ExternalLoginProviderDescriptor> _byScheme;

    public ExternalLoginProviderCatalog(IEnumerable<IExternalLoginProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        // Scheme names compare ordinally, so "Google" and "google" are separate entries and
        // neither replaces the other.
        var byScheme = new Dictionary<string, ExternalLoginProviderDescriptor>(StringComparer.Ordinal);

        foreach (var provider in providers.SelectMany(provider => provider.GetExternalLoginProviders()))
        {
            if (string.IsNullOrWhiteSpace(provider.Scheme))
            {
                throw new InvalidOperationException(
                    "An external login provider must declare a scheme name.");
            }

            // Every declaration is checked, including one a later registration replaces, so any
            // invalid declaration stops construction.
            if (!RegistrationSources.IsValidKey(provider.RegistrationSource))
            {
                throw new InvalidOperationException(
                    $"External login provider '{provider.Scheme}' declares the invalid registration " +
                    $"source key '{provider.RegistrationSource}'.");
            }

            // Last registration for a scheme wins, matching ordinary service registration overriding.
            byScheme[provider.Scheme] = provider;
        }

        // Find uses this same ordinal comparer, and it returns null for a null or empty scheme
        // instead of throwing.
        _byScheme = byScheme.ToFrozenDictionary(StringComparer.Ordinal);

        // Ordered by the declared order, then by scheme, so the listing is deterministic.
        All = _byScheme.Values
            .OrderBy(provider => provider.Order)
            .ThenBy(provider => provider.Scheme, StringComparer.Ordinal)
            .ToList();

        // Normalising the declared authorisation origins here turns an invalid one into a startup failure
        // instead of a sign-in endpoint that is unreachable at runtime.
        FormActionOrigins = All
            .SelectMany(descriptor => descriptor.AuthorizationOrigins
                .Select(origin => NormalizeOrigin(descriptor.Scheme, origin)))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<ExternalLoginProviderDescriptor> All { get; }

    /// <inheritdoc />
    public IReadOnlyList<string> FormActionOrigins { get; }

    /// <inheritdoc />
    public ExternalLoginProviderDescriptor? Find(string scheme) =>
        string.IsNullOrEmpty(scheme) ? null : _byScheme.GetValueOrDefault(scheme);

    /// <summary>
    /// Accepts only an http or https origin with no user info, query, fragment or path beyond "/".
    /// A trailing "/" passes because AbsolutePath is then "/".
    /// </summary>
    private static string NormalizeOrigin(string scheme, string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0
            || uri.AbsolutePath.Length > 1)
        {
            throw new InvalidOperationException(
                $"External login provider '{scheme}' declares the invalid authorisation origin " +
                $"'{origin}'. Expected an absolute origin with no path, such as " +
                "'https://accounts.google.com'.");
        }

        return uri.IsDefaultPort
            ? $"{uri.Scheme}://{uri.Host}"
            : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
    }
}
