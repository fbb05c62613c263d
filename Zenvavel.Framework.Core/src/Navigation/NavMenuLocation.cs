namespace Zenvavel.Framework.Core.Navigation;

/// <summary>A place in the site layout a menu can be assigned to.</summary>
public sealed record NavMenuLocation
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public string? Description { get; init; }

    public int Order { get; init; }

    /// <summary>How many levels the location renders.</summary>
    public int MaxDepth { get; init; }

    public bool SupportsMegaMenu { get; init; }
}
