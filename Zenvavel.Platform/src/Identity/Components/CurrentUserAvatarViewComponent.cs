/*
 * Renders the signed-in user's avatar as an uppercase initial plus an optional image URL.
 * InvokeAsync caches the resolved model in HttpContext.Items, so repeated renders in one request
 * skip the user and media lookups. ResolveAsync takes the initial from the identity name. Only for
 * an authenticated user with an avatar media id and a registered media provider does it ask the
 * provider for the asset URL.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Components;

public sealed class CurrentUserAvatarViewComponent(
UserManager<AppUser> userManager,
IEnumerable<IWidgetMediaProvider> mediaProviders)
: ViewComponent
{
/// <summary>
/// Only the first registered provider is used. With none registered, every avatar falls back to the
/// initial.
/// </summary>
private readonly IWidgetMediaProvider? _mediaProvider = mediaProviders.FirstOrDefault();

/// <summary>
/// A private object instance is equal only to itself, so this Items key cannot clash with keys
/// stored by other code.
/// </summary>
private static readonly object CacheKey = new();

public async Task<IViewComponentResult> InvokeAsync()
{
if (HttpContext.Items.TryGetValue(CacheKey, out var cached) && cached is CurrentUserAvatarModel avatar)
{
return View(avatar);
}
var model = await ResolveAsync().ConfigureAwait(false);
HttpContext.Items[CacheKey] = model;
return View(model);
}

private async Task<CurrentUserAvatarModel> ResolveAsync()
{
var name = UserClaimsPrincipal?.Identity?.Name ?? string.Empty;
// An empty or whitespace name gives a placeholder glyph. Otherwise "admin" gives "A".
var initial = string.IsNullOrWhiteSpace(name) ? "؟" : name[..1].ToUpperInvariant();
if (UserClaimsPrincipal?.Identity?.IsAuthenticated != true) return new(initial, null);
var user = await userManager.GetUserAsync(UserClaimsPrincipal).ConfigureAwait(false);
// A missing user, a missing avatar id or no provider all yield the initial with a null URL.
if (user?.AvatarMediaId is not { } id || _mediaProvider is not { } provider)
return new(initial, null);
var asset = await provider.FindAsync(id, HttpContext.RequestAborted).ConfigureAwait(false);
return new(initial, asset?.Url);
}
}

public sealed record CurrentUserAvatarModel(string Initial, string? Url);
