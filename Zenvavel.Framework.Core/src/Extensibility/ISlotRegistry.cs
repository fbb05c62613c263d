namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>The slot contributors, grouped by slot name.</summary>
public interface ISlotRegistry
{
    IReadOnlyList<ISlotContributor> For(string slot);

    bool HasContributors(string slot);
}
