using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Framework.Infrastructure.Backups;

/// <summary>
/// Every backup source the registered providers offer, once per id (case-insensitive; the first
/// wins), ordered by descriptor order and then as offered.
/// </summary>
internal sealed class BackupSourceRegistry : IBackupSourceRegistry
{
    private readonly Dictionary<string, IBackupSource> _byId = new(StringComparer.OrdinalIgnoreCase);

    public BackupSourceRegistry(IEnumerable<IBackupSourceProvider> providers)
    {
        var sources = new List<IBackupSource>();
        foreach (var source in providers.SelectMany(provider => provider.GetSources()))
        {
            if (_byId.TryAdd(source.Descriptor.Id, source))
            {
                sources.Add(source);
            }
        }

        All = sources.OrderBy(source => source.Descriptor.Order).ToArray();
    }

    public IReadOnlyList<IBackupSource> All { get; }

    public IBackupSource? Find(string id)
        => string.IsNullOrWhiteSpace(id) ? null : _byId.GetValueOrDefault(id.Trim());
}
