using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Framework.Web.Api;

/// <summary>
/// The API security policy held in memory for the request pipeline, reloaded from the scoped
/// <see cref="IApiSecurityPolicySource"/> at start and whenever the policy is saved. Until a source
/// answers, the defaults apply.
/// </summary>
internal sealed class ApiSecurityPolicyCache(IServiceScopeFactory scopes) : IApiSecurityPolicyAccessor
{
    private volatile ApiSecurityPolicy _current = new();

    public ApiSecurityPolicy Current => _current;

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await using var scope = scopes.CreateAsyncScope();
        if (scope.ServiceProvider.GetService<IApiSecurityPolicySource>() is { } source)
        {
            _current = await source.GetPolicyAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
