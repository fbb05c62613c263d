using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Framework.Web.Api;

/// <summary>The groups every <see cref="IApiGroupProvider"/> contributes, by order then name; a later duplicate name is dropped.</summary>
internal sealed class ApiGroupRegistry(IEnumerable<IApiGroupProvider> providers) : IApiGroupRegistry
{
    private readonly Lazy<IReadOnlyList<ApiGroupDescriptor>> _all = new(() =>
        [.. providers
            .SelectMany(provider => provider.GetGroups())
            .DistinctBy(group => group.SystemName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Order)
            .ThenBy(group => group.SystemName, StringComparer.OrdinalIgnoreCase)]);

    public IReadOnlyList<ApiGroupDescriptor> All => _all.Value;
}
