namespace Zenvavel.Platform.Features.Menus.Models;

/// <summary>One theme menu location, for the Menu's Locations tab.</summary>
/// <param name="Assigned">True when this Menu is the one assigned there.</param>
/// <param name="AssignedElsewhere">The other Menu's name when assigned elsewhere; null when assigned here or not at all.</param>
/// <param name="MaxDepth">The deepest the theme renders this location.</param>
/// <param name="SupportsMega">Whether the theme draws MegaMenu blocks in this location.</param>
public sealed record MenuLocationOption(
    string Id,
    string DisplayName,
    string Description,
    bool Assigned,
    string? AssignedElsewhere,
    int MaxDepth,
    bool SupportsMega);
