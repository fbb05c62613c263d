namespace Zenvavel.Platform.Features.Menus.Models;

/// <summary>A selectable MegaMenu block, on the element's block picker.</summary>
public sealed record MenuBlockOption(Guid Id, string Name);
