/*
 * Grants a PermissionRequirement when IPermissionChecker grants the permission it carries; the
 * checker is awaited once for each requirement evaluated.
 */
using Microsoft.AspNetCore.Authorization;

using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Framework.Web.Security.Authorization;

/// <summary>Grants a <see cref="PermissionRequirement"/> when the current user holds the permission.</summary>
public sealed class PermissionAuthorizationHandler : AuthorizationHandler<PermissionRequirement>
{
    private readonly IPermissionChecker _permissionChecker;

    public PermissionAuthorizationHandler(IPermissionChecker permissionChecker)
    {
        _permissionChecker = permissionChecker;
    }

    protected override async Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        PermissionRequirement requirement)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(requirement);

        // A denied check neither succeeds nor calls Fail, so the requirement stays unmet unless
        // another handler for it succeeds.
        if (await _permissionChecker.IsGrantedAsync(requirement.Permission))
        {
            context.Succeed(requirement);
        }
    }
}
