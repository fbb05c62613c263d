using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>
/// Every gateway kind the registered registrars add, once per id (case-insensitive; the first
/// wins), ordered by descriptor order and then as added.
/// </summary>
internal sealed class SmsProviderRegistry : ISmsProviderRegistry
{
    private readonly Dictionary<string, ISmsProvider> _byId = new(StringComparer.OrdinalIgnoreCase);

    public SmsProviderRegistry(IEnumerable<ISmsProviderRegistrar> registrars)
    {
        var providers = new List<ISmsProvider>();
        foreach (var provider in registrars.SelectMany(registrar => registrar.GetProviders()))
        {
            if (_byId.TryAdd(provider.Descriptor.Id, provider))
            {
                providers.Add(provider);
            }
        }

        All = providers.OrderBy(provider => provider.Descriptor.Order).ToArray();
    }

    public IReadOnlyList<ISmsProvider> All { get; }

    public ISmsProvider? Find(string providerId)
        => string.IsNullOrWhiteSpace(providerId) ? null : _byId.GetValueOrDefault(providerId.Trim());
}
