using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Zenvavel.Framework.Core.Security.Registration;

/// <summary>
/// Registers registration confirmation channels and their senders; a type is added once however often it is
/// registered. Senders are scoped, since they read the current site's settings.
/// </summary>
public static class RegistrationServiceCollectionExtensions
{
    public static IServiceCollection AddRegistrationConfirmationChannels<TProvider>(this IServiceCollection services)
        where TProvider : class, IRegistrationConfirmationChannelProvider
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IRegistrationConfirmationChannelProvider, TProvider>());
        return services;
    }

    public static IServiceCollection AddRegistrationConfirmationSender<TSender>(this IServiceCollection services)
        where TSender : class, IRegistrationConfirmationSender
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IRegistrationConfirmationSender, TSender>());
        return services;
    }
}
