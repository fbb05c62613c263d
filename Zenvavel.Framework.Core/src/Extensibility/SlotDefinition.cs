namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>A named collection point a page offers.</summary>
public sealed record SlotDefinition
{
    public required string Name { get; init; }

    public required string DisplayName { get; init; }

    public string? Description { get; init; }

    /// <summary>Who declared the slot ("platform" for the shipped ones).</summary>
    public string? Owner { get; init; }
}
