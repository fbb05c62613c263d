using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Storage;

namespace Zenvavel.Framework.Infrastructure.Storage;

/// <summary>
/// Every registered storage provider, once per id (case-insensitive; the first registration of an
/// id wins, so a repeated registration adds nothing), ordered by descriptor order.
/// </summary>
internal sealed class StorageProviderCatalog : IStorageProviderCatalog
{
    private readonly Dictionary<string, IStorageProvider> _byId = new(StringComparer.OrdinalIgnoreCase);

    public StorageProviderCatalog(IEnumerable<IStorageProvider> providers)
    {
        foreach (var provider in providers)
        {
            _byId.TryAdd(provider.Descriptor.Id, provider);
        }

        All = _byId.Values.Select(provider => provider.Descriptor)
            .OrderBy(descriptor => descriptor.Order)
            .ThenBy(descriptor => descriptor.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public IReadOnlyList<StorageProviderDescriptor> All { get; }

    public StorageProviderDescriptor? Find(string? providerId) => Resolve(providerId)?.Descriptor;

    public IStorageProvider? Resolve(string? providerId)
        => string.IsNullOrWhiteSpace(providerId) ? null : _byId.GetValueOrDefault(providerId.Trim());
}
