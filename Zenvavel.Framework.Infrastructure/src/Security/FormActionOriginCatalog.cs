using Zenvavel.Framework.Core.Security.ContentSecurity;

namespace Zenvavel.Framework.Infrastructure.Security;

/// <summary>
/// Collects every registered <see cref="IFormActionOriginProvider"/>, normalising each origin and turning a
/// malformed declaration into a startup failure rather than an unreachable runtime path.
/// </summary>
internal sealed class FormActionOriginCatalog : IFormActionOriginCatalog
{
    public FormActionOriginCatalog(IEnumerable<IFormActionOriginProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        var origins = providers
            .SelectMany(provider => provider.GetFormActionOrigins())
            .SelectMany(descriptor => descriptor.Origins
                .Select(origin => NormalizeOrigin(descriptor.Name, origin)))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();

        Origins = origins;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> Origins { get; }

    private static string NormalizeOrigin(string name, string origin)
    {
        // A bare origin has AbsolutePath "/", of length 1, so any longer path is rejected.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0
            || uri.AbsolutePath.Length > 1)
        {
            throw new InvalidOperationException(
                $"Form-action origin provider '{name}' declares the invalid origin '{origin}'. Expected " +
                "an absolute origin with no path, such as 'https://www.zarinpal.com'.");
        }

        return uri.IsDefaultPort
            ? $"{uri.Scheme}://{uri.Host}"
            : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
    }
}
