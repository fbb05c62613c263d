namespace Zenvavel.Platform.Features.Menus.Models;

/// <summary>The Settings modal's payload.</summary>
public sealed class MenuSettingsRequest
{
    /// <summary>
    /// Null when the modal sends no name.
    /// </summary>
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool AutoAddPages { get; set; }

    /// <summary>Location ids this Menu is assigned to.</summary>
    public List<string> Locations { get; set; } = new();
}
