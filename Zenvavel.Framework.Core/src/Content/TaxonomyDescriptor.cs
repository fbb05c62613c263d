namespace Zenvavel.Framework.Core.Content;

/// <summary>A taxonomy (category, tag, ...) and the default term seeded into it, if any.</summary>
public sealed class TaxonomyDescriptor
{
    public required string SystemName { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>Whether terms may have parents.</summary>
    public bool IsHierarchical { get; init; }

    public int Order { get; init; }

    public string? DefaultTermName { get; init; }

    public string? DefaultTermSlug { get; init; }

    public string? DefaultTermDescription { get; init; }

    /// <summary>Whether a default term is declared (it needs a name and a slug).</summary>
    public bool HasDefaultTerm => !string.IsNullOrWhiteSpace(DefaultTermName) && !string.IsNullOrWhiteSpace(DefaultTermSlug);
}
