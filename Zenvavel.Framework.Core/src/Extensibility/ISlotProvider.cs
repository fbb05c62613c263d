/*
 * Supplies SlotDefinition entries naming the UI collection points a provider declares.
 */
namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>Declares slots.</summary>
public interface ISlotProvider
{
    IEnumerable<SlotDefinition> GetSlots();
}
