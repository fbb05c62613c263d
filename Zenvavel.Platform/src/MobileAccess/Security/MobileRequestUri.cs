using Microsoft.AspNetCore.Http;

namespace Zenvavel.Platform.Features.MobileAccess.Security;

/// <summary>
/// The absolute request address a device signs: scheme, host, base path and path.
/// </summary>
internal static class MobileRequestUri
{
    /// <summary>
    /// The query string is left out, so a device signs the same address whatever its parameters.
    /// </summary>
    public static string Absolute(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Behind a proxy, Scheme and Host must reflect the public address the phone used, or every
        // signature fails as WrongTarget.
        return $"{request.Scheme}://{request.Host.Value}{request.PathBase}{request.Path}";
    }
}
