namespace Zenvavel.Platform.Features.Menus.Models;

/// <summary>One theme menu location and the Menu assigned there now, null when none.</summary>
public sealed record MenuLocationManageRow(string Id, string DisplayName, string Description, Guid? AssignedMenuId);

/// <summary>The Menus list's Locations tab.</summary>
public sealed class MenuLocationsManageModel
{
    /// <summary>
    /// Every theme location appears here, including those with no Menu assigned.
    /// </summary>
    public IReadOnlyList<MenuLocationManageRow> Locations { get; init; } = Array.Empty<MenuLocationManageRow>();
    public IReadOnlyList<MenuOptionDto> Menus { get; init; } = Array.Empty<MenuOptionDto>();
}
