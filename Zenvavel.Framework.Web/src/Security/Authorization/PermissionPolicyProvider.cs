using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace Zenvavel.Framework.Web.Security.Authorization;

/// <summary>
///     Resolves policies named with the <c>zenvavel.perm:</c> prefix into a sign-in requirement plus the matching
///     <see cref="PermissionRequirement"/>; every other name defers to the framework's default provider.
/// </summary>
public sealed class PermissionPolicyProvider : IAuthorizationPolicyProvider
{
    private readonly DefaultAuthorizationPolicyProvider _fallback;

    public PermissionPolicyProvider(IOptions<AuthorizationOptions> options)
    {
        _fallback = new DefaultAuthorizationPolicyProvider(options);
    }

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync() => _fallback.GetDefaultPolicyAsync();

    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync() => _fallback.GetFallbackPolicyAsync();

    public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        // The ordinal prefix check matches RequirePermissionAttribute, which builds the name as
        // PolicyPrefix + permission.
        if (policyName.StartsWith(RequirePermissionAttribute.PolicyPrefix, StringComparison.Ordinal))
        {
            // For "zenvavel.perm:pages.create" this yields "pages.create".
            var permission = policyName[RequirePermissionAttribute.PolicyPrefix.Length..];
            // Policies are built fresh on every call, with no caching.
            var policy = new AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .AddRequirements(new PermissionRequirement(permission))
                .Build();
            return Task.FromResult<AuthorizationPolicy?>(policy);
        }

        // Every name without the prefix is resolved by the default provider.
        return _fallback.GetPolicyAsync(policyName);
    }
}
