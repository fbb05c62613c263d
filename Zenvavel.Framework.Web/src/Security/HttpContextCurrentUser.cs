using System.Security.Claims;

using Microsoft.AspNetCore.Http;

using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Web.Security;

/// <summary>Resolves the current application user from the ambient <see cref="HttpContext"/>.</summary>
/// <remarks>
///     The id is read from the standard name-identifier claim so it survives cookie round trips without a database
///     lookup. Outside a request (a background job), every property reports the absence of a user.
/// </remarks>
internal sealed class HttpContextCurrentUser(IHttpContextAccessor httpContextAccessor)
    : ICurrentUser
{
    private ClaimsPrincipal? Principal => httpContextAccessor.HttpContext?.User;

    public bool IsAuthenticated => Principal?.Identity?.IsAuthenticated ?? false;

    /// <summary>
    /// A missing or non-GUID name-identifier claim gives null, even for an authenticated user.
    /// </summary>
    public Guid? UserId => Guid.TryParse(
        Principal?.FindFirstValue(ClaimTypes.NameIdentifier),
        out var id)
        ? id
        : null;

    public string? UserName => Principal?.Identity?.Name;
}
