/*
 * Assigns the menu with MenuId to the location named LocationId.
 */
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Menus.Domain;

public sealed class MenuLocationAssignment : Entity, ISiteScoped
{
    public required string LocationId { get; set; }
    public Guid MenuId { get; set; }
}
