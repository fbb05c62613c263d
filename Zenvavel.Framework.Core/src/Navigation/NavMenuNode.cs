namespace Zenvavel.Framework.Core.Navigation;

/// <summary>A rendered menu entry with its resolved label and address.</summary>
public sealed record NavMenuNode
{
    public required string Label { get; init; }

    public required string Url { get; init; }

    /// <summary>The link target ("_blank", ...).</summary>
    public string? Target { get; init; }

    public string? TitleAttribute { get; init; }

    public string? Description { get; init; }

    public string? CssClasses { get; init; }

    public string? Rel { get; init; }

    public string? Icon { get; init; }

    public bool IsMegaMenu { get; init; }

    public NavMegaKind MegaKind { get; init; }

    public int MegaColumns { get; init; }

    public Guid? MegaBlockId { get; init; }

    public IReadOnlyList<NavMenuNode> Children { get; init; } = [];
}
