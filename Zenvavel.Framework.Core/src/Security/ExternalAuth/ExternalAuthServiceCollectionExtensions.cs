using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Zenvavel.Framework.Core.Security.ExternalAuth;

/// <summary>Registers external sign-in providers; a provider type is added once however often it is registered.</summary>
public static class ExternalAuthServiceCollectionExtensions
{
    public static IServiceCollection AddExternalLoginProvider<TProvider>(this IServiceCollection services)
        where TProvider : class, IExternalLoginProvider
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IExternalLoginProvider, TProvider>());
        return services;
    }
}
