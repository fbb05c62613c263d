/*
 * Role offered on a user form, with whether it is ticked.
 */
namespace Zenvavel.Platform.Features.Identity.Models;

public sealed record RoleChoice(Guid Id, string Name, bool Selected);
