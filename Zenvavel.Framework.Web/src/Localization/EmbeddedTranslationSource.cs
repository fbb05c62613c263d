using System.Reflection;

using Microsoft.Extensions.Logging;

using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// Reads the resource files a package ships inside its own assembly — the distribution mechanism that makes
/// translations file-based without shipping files: the host writes nothing at runtime.
/// </summary>
/// <remarks>
/// <para>
/// Resource names follow the SDK's default convention for files under the catalog's resource folder:
/// <c>{AssemblyName}.{ResourceFolder}.{culture}.json</c>. Match is suffix-based rather than by full name because the
/// assembly-name part can legitimately contain dots and the manifest does not expose where it starts.
/// </para>
/// <para>
/// <see cref="Assembly.GetManifestResourceNames"/> is the whole cost of matching — enumeration only; the stream
/// is opened solely on a hit, once per assembly per call.
/// </para>
/// </remarks>
internal sealed class EmbeddedTranslationSource : ITranslationSource
{
    private readonly IEnumerable<EmbeddedTranslationCatalog> _catalogs;
    private readonly ILogger<EmbeddedTranslationSource> _logger;

    public EmbeddedTranslationSource(
        IEnumerable<EmbeddedTranslationCatalog> catalogs,
        ILogger<EmbeddedTranslationSource> logger)
    {
        _catalogs = catalogs;
        _logger = logger;
    }

    /// <summary>
    /// Loads at Order 0, before the file source at 10.
    /// </summary>
    public int Order => 0;

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, string>> LoadAsync(string culture, CancellationToken cancellationToken = default)
    {
        var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (TranslationConstants.IsValidKey(culture) == false)
        {
            return entries;
        }

        foreach (var catalog in _catalogs)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Used only to label parse warnings with the resource's origin.
            var assemblyName = catalog.Assembly.GetName().Name;
            var suffix = $".{catalog.ResourceFolder}.{culture}.json";

            // Case-insensitive, so a culture's casing need not match the resource file's.
            var resource = Array.Find(catalog.Assembly.GetManifestResourceNames(), name => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

            if (resource == null)
            {
                continue;
            }

            // Can return null even for a listed name, so the null check below is needed.
            await using var stream = catalog.Assembly.GetManifestResourceStream(resource);

            if (stream == null)
            {
                continue;
            }

            using var reader = new StreamReader(stream);
            var contents = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);

            // Later catalogs win on a repeated key.
            foreach (var (key, value) in TranslationJson.Parse(contents, _logger, assemblyName + "!" + resource))
            {
                entries[key] = value;
            }
        }

        return entries;
    }
}
