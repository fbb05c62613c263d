using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
///     Points service scopes at a site outside a request (jobs, hosted services): the scope's
///     <see cref="DefaultSiteContext"/> takes the site, and the ambient accessor sees it until the scope ends.
/// </summary>
internal sealed class SiteScopeFactory(IServiceScopeFactory scopes, ISiteCatalog catalog) : ISiteScopeFactory
{
    public void Enter(IServiceProvider services, int siteId)
    {
        ArgumentNullException.ThrowIfNull(services);
        var site = catalog.Sites.FirstOrDefault(candidate => candidate.Id == siteId)
                   ?? throw new InvalidOperationException($"Site {siteId} is not in the site catalogue.");

        // Only the default implementation can be pointed at a site, as in SiteResolutionMiddleware.
        if (services.GetService<ISiteContext>() is not DefaultSiteContext context)
        {
            return;
        }

        context.Use(site);
        var frame = SiteContextAccessor.Enter(context);
        // The scope owns the frame, so disposing the scope ends it.
        services.GetRequiredService<SiteScopeFrame>().Track(frame);
    }

    public async Task ForEachSiteAsync(
        Func<IServiceProvider, CancellationToken, Task> work,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        foreach (var site in catalog.Sites)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await using var scope = scopes.CreateAsyncScope();
            Enter(scope.ServiceProvider, site.Id);
            await work(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);
        }
    }
}
