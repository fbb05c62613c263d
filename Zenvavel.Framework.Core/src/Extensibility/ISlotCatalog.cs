namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>The slots every provider declares.</summary>
public interface ISlotCatalog
{
    IReadOnlyList<SlotDefinition> All { get; }
}
