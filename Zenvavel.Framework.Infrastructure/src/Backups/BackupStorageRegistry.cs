using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Framework.Infrastructure.Backups;

/// <summary>
/// Every backup storage provider the registered registrars add, once per id (case-insensitive;
/// the first wins), ordered by descriptor order and then as added.
/// </summary>
internal sealed class BackupStorageRegistry : IBackupStorageRegistry
{
    private readonly Dictionary<string, IBackupStorageProvider> _byId = new(StringComparer.OrdinalIgnoreCase);

    public BackupStorageRegistry(IEnumerable<IBackupStorageProviderRegistrar> registrars)
    {
        var providers = new List<IBackupStorageProvider>();
        foreach (var provider in registrars.SelectMany(registrar => registrar.GetProviders()))
        {
            if (_byId.TryAdd(provider.Descriptor.Id, provider))
            {
                providers.Add(provider);
            }
        }

        All = providers.OrderBy(provider => provider.Descriptor.Order).ToArray();
    }

    public IReadOnlyList<IBackupStorageProvider> All { get; }

    public IBackupStorageProvider? Find(string id)
        => string.IsNullOrWhiteSpace(id) ? null : _byId.GetValueOrDefault(id.Trim());
}
