/*
 * Holds one language's label, URL, title and description for a menu item, keyed by MenuItemId and
 * LanguageId.
 */
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Menus.Domain;

public sealed class MenuItemTranslation : Entity, ISiteScoped
{
    public Guid MenuItemId { get; set; }
    public Guid LanguageId { get; set; }
    public required string Culture { get; set; }
    public required string Label { get; set; }
    public string? Url { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
}
