using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Zenvavel.Framework.Core.Security.Registration;

/// <summary>
/// Registers registration-confirmation channel providers and senders; a type is added once however often it is
/// registered.
/// </summary>
public static class RegistrationConfirmationServiceCollectionExtensions
{
    public static IServiceCollection AddRegistrationConfirmationChannels<TProvider>(this IServiceCollection services)
        where TProvider : class, IRegistrationConfirmationChannelProvider
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IRegistrationConfirmationChannelProvider, TProvider>());
        return services;
    }

    /// <summary>Senders are scoped: they reach settings and jobs, which live per request.</summary>
    public static IServiceCollection AddRegistrationConfirmationSender<TSender>(this IServiceCollection services)
        where TSender : class, IRegistrationConfirmationSender
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IRegistrationConfirmationSender, TSender>());
        return services;
    }
}
