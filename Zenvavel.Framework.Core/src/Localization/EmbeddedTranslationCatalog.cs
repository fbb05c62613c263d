using System.Reflection;

namespace Zenvavel.Framework.Core.Localization;

/// <summary>An assembly whose embedded <c>*.{ResourceFolder}.{culture}.json</c> resources hold translations.</summary>
public sealed class EmbeddedTranslationCatalog(Assembly assembly, string resourceFolder)
{
    public Assembly Assembly { get; } = assembly;

    public string ResourceFolder { get; } = resourceFolder;
}
