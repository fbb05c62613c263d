/*
 * Adds the site-scope and restart services with TryAdd, so an earlier registration of any of them
 * is kept and calling this twice adds nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Auditing;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>Registers site scopes for work outside a request, and site restarts.</summary>
public static class SiteScopeServiceCollectionExtensions
{
    public static IServiceCollection AddZenvavelSiteScopes(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Scoped, so each scope gets its own frame tracker; the factory hands it the frame when it
        // points that scope at a site.
        services.TryAddScoped<SiteScopeFrame>();
        // A singleton is enough because the factory reaches each scope's services through the
        // provider it is given.
        services.TryAddSingleton<ISiteScopeFactory, SiteScopeFactory>();
        services.TryAddSingleton<ISiteRestartService, SiteRestartService>();
        return services;
    }
}
