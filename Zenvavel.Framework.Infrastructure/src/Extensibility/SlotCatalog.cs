using Zenvavel.Framework.Core.Extensibility;

namespace Zenvavel.Framework.Infrastructure.Extensibility;

/// <summary>
/// The slots every registered provider declares, once per name (names compare case-insensitively
/// and ignore surrounding whitespace, as in <see cref="SlotRegistry"/>; the first declaration wins),
/// ordered by name.
/// </summary>
internal sealed class SlotCatalog(IEnumerable<ISlotProvider> providers) : ISlotCatalog
{
    public IReadOnlyList<SlotDefinition> All { get; } = providers
        .SelectMany(provider => provider.GetSlots())
        .Where(slot => !string.IsNullOrWhiteSpace(slot.Name))
        .DistinctBy(slot => slot.Name.Trim(), StringComparer.OrdinalIgnoreCase)
        .OrderBy(slot => slot.Name.Trim(), StringComparer.OrdinalIgnoreCase)
        .ToArray();
}
