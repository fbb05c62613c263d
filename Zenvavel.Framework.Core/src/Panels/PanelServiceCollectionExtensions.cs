/*
 * Both methods reject a null collection, add the contributor as a singleton, and return the same
 * collection so registrations can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Zenvavel.Framework.Core.Panels;

/// <summary>Registers panel and panel-menu contributors; a contributor type is added once however often it is registered.</summary>
public static class PanelServiceCollectionExtensions
{
    public static IServiceCollection AddPanelProvider<TProvider>(this IServiceCollection services)
        where TProvider : class, IPanelProvider
    {
        ArgumentNullException.ThrowIfNull(services);
        // TryAddEnumerable keeps distinct implementation types side by side, so consumers asking
        // for IEnumerable<IPanelProvider> receive each registered provider.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IPanelProvider, TProvider>());
        return services;
    }

    public static IServiceCollection AddPanelMenu<TProvider>(this IServiceCollection services)
        where TProvider : class, IPanelMenuProvider
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IPanelMenuProvider, TProvider>());
        return services;
    }
}
