namespace Zenvavel.Platform.Features.Menus.Models;

/// <summary>The Menus builder page, rendered server-side.</summary>
public sealed class MenuBuilderModel
{
    /// <summary>
    /// Identifies the Menu being edited; the save and settings requests carry no id of their own.
    /// </summary>
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Stable identity of the Menu, shown beside the editable Name.
    /// </summary>
    public string SystemName { get; init; } = string.Empty;
    public string? Description { get; init; }
    public bool AutoAddPages { get; init; }

    /// <summary>The deepest the tree may go; five by default.</summary>
    public int MaxDepth { get; init; } = 5;

    /// <summary>The menu-text tabs, one per editable culture.</summary>
    public IReadOnlyList<MenuTranslationTab> Languages { get; init; } = Array.Empty<MenuTranslationTab>();

    /// <summary>The Menu's parent element rows; each carries its own subtree.</summary>
    public IReadOnlyList<MenuBuilderNode> Items { get; init; } = Array.Empty<MenuBuilderNode>();

    /// <summary>
    /// One row per theme menu location, each saying whether this Menu or another one holds it.
    /// </summary>
    public IReadOnlyList<MenuLocationOption> Locations { get; init; } = Array.Empty<MenuLocationOption>();

    public IReadOnlyList<MenuSourcePanel> Sources { get; init; } = Array.Empty<MenuSourcePanel>();

    /// <summary>
    /// Options for the mega-menu block picker; BlocksAvailable is set separately and is not derived
    /// from this list.
    /// </summary>
    public IReadOnlyList<MenuBlockOption> Blocks { get; init; } = Array.Empty<MenuBlockOption>();

    /// <summary>False when there are no blocks to pick.</summary>
    public bool BlocksAvailable { get; init; }

    /// <summary>The culture the language rail edits.</summary>
    public string EditCulture { get; init; } = string.Empty;
}
