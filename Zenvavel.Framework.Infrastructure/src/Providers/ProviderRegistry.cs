using Zenvavel.Framework.Core.Providers;

namespace Zenvavel.Framework.Infrastructure.Providers;

/// <summary>The registered providers of one kind, in registration order.</summary>
public sealed class ProviderRegistry<TProvider>(IEnumerable<TProvider> providers) : IProviderRegistry<TProvider>
{
    public IReadOnlyList<TProvider> All { get; } = providers.ToArray();
}
