using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.Extensions.Options;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Drops the Google handler's cached options instance so the next request binds a fresh value
/// from <see cref="ExternalLoginCredentialCache"/>. Only the Google slot is touched, and its
/// scheme is never removed or re-registered.
/// </summary>
internal sealed class GoogleOptionsCacheResetter : IExternalLoginOptionsCacheResetter
{
    private readonly IOptionsMonitorCache<GoogleOptions> cache;

    public GoogleOptionsCacheResetter(IOptionsMonitorCache<GoogleOptions> cache)
    {
        this.cache = cache;
    }

    public string Scheme => GoogleDefaults.AuthenticationScheme;

    public void Reset()
    {
        // Removing a missing entry is harmless; the next options request rebuilds it through the
        // configurator.
        cache.TryRemove(GoogleDefaults.AuthenticationScheme);
    }
}
