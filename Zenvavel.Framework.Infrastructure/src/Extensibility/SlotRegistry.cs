using System.Collections.Frozen;
using Zenvavel.Framework.Core.Extensibility;

namespace Zenvavel.Framework.Infrastructure.Extensibility;

/// <summary>Frozen registration-time index of static UI slot contributors.</summary>
/// <remarks>
/// Slot lookups are case-insensitive and ignore surrounding whitespace. Contributors are grouped once
/// at construction and ordered by their order value, then by type name.
/// </remarks>
internal sealed class SlotRegistry : ISlotRegistry
{
    private static readonly ISlotContributor[] Empty = Array.Empty<ISlotContributor>();

    private readonly FrozenDictionary<string, ISlotContributor[]> _bySlot;

    public SlotRegistry(IEnumerable<ISlotContributor> contributors)
    {
        ArgumentNullException.ThrowIfNull(contributors);

        // Contributors with a blank slot are dropped without error. Slot names are trimmed and
        // compared ignoring case, so " Header " and "header" share one group.
        _bySlot = contributors
            .Where(static contributor => !string.IsNullOrWhiteSpace(contributor.Slot))
            .GroupBy(static contributor => contributor.Slot.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToFrozenDictionary(
                static group => group.Key,
                static group => group.OrderBy(static contributor => contributor.Order)
                                     .ThenBy(static contributor => contributor.GetType().FullName,
                                             StringComparer.Ordinal)
                                     .ToArray(),
                StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<ISlotContributor> For(string slot)
    {
        // A null or blank slot returns the shared empty array instead of throwing. Lookups trim
        // just as registration does.
        return !string.IsNullOrWhiteSpace(slot)
            ? _bySlot.GetValueOrDefault(slot.Trim(), Empty)
            : Empty;
    }

    public bool HasContributors(string slot)
        => !string.IsNullOrWhiteSpace(slot) && _bySlot.ContainsKey(slot.Trim());
}
