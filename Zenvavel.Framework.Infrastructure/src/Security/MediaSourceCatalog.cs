using Zenvavel.Framework.Core.Security.ContentSecurity;

namespace Zenvavel.Framework.Infrastructure.Security;

/// <summary>
/// Collects every registered <see cref="IMediaSourceProvider"/>, normalising each origin and turning a malformed
/// declaration into a startup failure rather than an unreachable runtime path.
/// </summary>
internal sealed class MediaSourceCatalog : IMediaSourceCatalog
{
    public MediaSourceCatalog(IEnumerable<IMediaSourceProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        // ToList materialises the providers' output once, so all three Collect passes read the
        // same descriptors instead of calling GetMediaSources again for each category.
        var descriptors = providers.SelectMany(provider => provider.GetMediaSources()).ToList();

        MediaOrigins = Collect(descriptors, descriptor => descriptor.MediaOrigins);
        FrameOrigins = Collect(descriptors, descriptor => descriptor.FrameOrigins);
        ConnectOrigins = Collect(descriptors, descriptor => descriptor.ConnectOrigins);
    }

    /// <inheritdoc />
    public IReadOnlyList<string> MediaOrigins { get; }

    /// <inheritdoc />
    public IReadOnlyList<string> FrameOrigins { get; }

    /// <inheritdoc />
    public IReadOnlyList<string> ConnectOrigins { get; }

    /// <summary>
    /// De-duplication happens only within one category, so an origin declared as both media and
    /// frame appears in both lists.
    /// </summary>
    private static IReadOnlyList<string> Collect(
        IReadOnlyList<MediaSourceDescriptor> descriptors,
        Func<MediaSourceDescriptor, IReadOnlyList<string>> select)
    {
        return descriptors
            .SelectMany(descriptor => select(descriptor)
                .Select(origin => NormalizeOrigin(descriptor.Name, origin)))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    private static string NormalizeOrigin(string name, string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0
            || uri.AbsolutePath.Length > 1)
        {
            throw new InvalidOperationException(
                $"Media source provider '{name}' declares the invalid origin '{origin}'. Expected " +
                "an absolute origin with no path, such as 'https://cdn.example.com'.");
        }

        return uri.IsDefaultPort
            ? $"{uri.Scheme}://{uri.Host}"
            : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
    }
}
