using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Zenvavel.Framework.Core.Security.ContentSecurity;

/// <summary>Registers content-security origin providers; a provider type is added once however often it is registered.</summary>
public static class ContentSecurityServiceCollectionExtensions
{
    public static IServiceCollection AddMediaSourceProvider<TProvider>(this IServiceCollection services)
        where TProvider : class, IMediaSourceProvider
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IMediaSourceProvider, TProvider>());
        return services;
    }
}
