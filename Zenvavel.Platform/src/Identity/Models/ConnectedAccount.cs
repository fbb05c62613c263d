/*
 * Describes one linked external login and whether it may be removed.
 */
namespace Zenvavel.Platform.Features.Identity.Models;

public sealed record ConnectedAccount(
    string Scheme,
    string DisplayName,
    string? ProviderKey,
    bool CanRemove);
