using Zenvavel.Framework.Core.Storage;

namespace Zenvavel.Framework.Core.Settings;

/// <summary>Every registered storage provider.</summary>
public interface IStorageProviderCatalog
{
    IReadOnlyList<StorageProviderDescriptor> All { get; }

    /// <summary>The descriptor of <paramref name="providerId"/>, or null.</summary>
    StorageProviderDescriptor? Find(string? providerId);

    /// <summary>The provider with <paramref name="providerId"/>, or null.</summary>
    IStorageProvider? Resolve(string? providerId);
}
