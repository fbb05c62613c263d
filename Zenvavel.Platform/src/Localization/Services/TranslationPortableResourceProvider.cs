/*
 * Registers a single portable resource, the translations, through IPortableResourceProvider. The
 * entry gives its kind, display name, file stem, schema version and the permission required to
 * handle it.
 */
using Zenvavel.Framework.Core.Portability;

namespace Zenvavel.Platform.Features.Localization.Services;

/// <summary>Declares the translated-text resource.</summary>
internal sealed class TranslationPortableResourceProvider : IPortableResourceProvider
{
    public IEnumerable<PortableResourceDescriptor> GetResources() =>
    [
        new PortableResourceDescriptor
        {
            Kind = "translations",
            DisplayName = "ترجمه‌ها",
            FileStem = "translations",
            SchemaVersion = 1,
            RequiredPermission = "admin.translations.manage",
        },
    ];
}
