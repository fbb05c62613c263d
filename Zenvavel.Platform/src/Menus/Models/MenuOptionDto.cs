namespace Zenvavel.Platform.Features.Menus.Models;

/// <summary>A Menu on the Locations tab's assignment dropdown.</summary>
public sealed record MenuOptionDto(Guid Id, string Name);
