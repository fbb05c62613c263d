/*
 * Scans an assembly for concrete classes and registers them with dependency injection as event
 * handlers, filter handlers or slot contributors. Types are visited in ordinal full-name order,
 * which fixes the order GetServices yields them and with it the registration-index tiebreak the
 * filter pipeline uses. Registration goes through TryAddEnumerable, so scanning the same assembly
 * twice adds no duplicate service/implementation pairs.
 */
using System.Reflection;

using Microsoft.Extensions.DependencyInjection.Extensions;

using Zenvavel.Framework.Core.Extensibility;
using Zenvavel.Framework.Infrastructure.Events;

namespace Zenvavel.Framework.Infrastructure.Extensibility;

/// <summary>Assembly-scan registration for SDK event handlers, filter handlers, and slot contributors.</summary>
public static class HookRegistrationExtensions
{
    /// <summary>Registers all concrete SDK extension handlers from an assembly.</summary>
    public static IServiceCollection AddZenvavelHooks(this IServiceCollection services, Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(assembly);

        // Event handler registration is delegated to the Events extension. Filter handlers and
        // slot contributors use the scans below.
        services.AddZenvavelEventHandlers(assembly);
        services.AddZenvavelFilterHandlers(assembly);
        services.AddZenvavelSlotContributors(assembly);

        return services;
    }

    /// <summary>Registers concrete closed or open <see cref="IFilterHandler{TFilter}"/> types in an assembly.</summary>
    public static IServiceCollection AddZenvavelFilterHandlers(
        this IServiceCollection services,
        Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(assembly);

        foreach (var implementationType in ConcreteTypes(assembly))
        {
            RegisterFilterHandlerType(services, implementationType);
        }

        return services;
    }

    /// <summary>Registers concrete <see cref="ISlotContributor"/> types from an assembly.</summary>
    public static IServiceCollection AddZenvavelSlotContributors(
        this IServiceCollection services,
        Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(assembly);

        foreach (var implementationType in ConcreteTypes(assembly))
        {
            // Open generic contributors are skipped because a singleton ISlotContributor needs a
            // closed implementation type.
            if (!implementationType.ContainsGenericParameters &&
                typeof(ISlotContributor).IsAssignableFrom(implementationType))
            {
                services.TryAddEnumerable(
                    ServiceDescriptor.Singleton(typeof(ISlotContributor), implementationType));
            }
        }

        return services;
    }

    private static void RegisterFilterHandlerType(
        IServiceCollection services,
        Type implementationType)
    {
        // The scan collects every IFilterHandler<T> interface. A class handling two filter types
        // gets one registration per contract.
        var contracts = implementationType.GetInterfaces()
            .Where(static contract => contract.IsGenericType &&
                contract.GetGenericTypeDefinition() == typeof(IFilterHandler<>))
            .Distinct()
            .ToArray();

        if (contracts.Length == 0)
            return;

        // Closed classes are registered scoped under each concrete contract.
        if (!implementationType.ContainsGenericParameters)
        {
            foreach (var contract in contracts)
            {
                services.TryAddEnumerable(ServiceDescriptor.Scoped(contract, implementationType));
            }

            return;
        }

        // Only one-parameter generic definitions qualify for open registration; anything else is
        // ignored silently.
        if (!implementationType.IsGenericTypeDefinition ||
            implementationType.GetGenericArguments() is not { Length: 1 } implementationArguments)
            return;

        var implementationArgument = implementationArguments[0];
        // The class must implement IFilterHandler of its own type parameter, as in Handler<T> :
        // IFilterHandler<T>, so that closing IFilterHandler<> for a filter type maps directly onto
        // closing the class.
        var hasMatchingClosedContract = contracts.Any(contract =>
            contract.GetGenericArguments() is { Length: 1 } contractArguments &&
            contractArguments[0] == implementationArgument);

        if (!hasMatchingClosedContract)
            return;

        services.TryAddEnumerable(
            ServiceDescriptor.Scoped(typeof(IFilterHandler<>), implementationType));
    }

    private static IEnumerable<Type> ConcreteTypes(Assembly assembly)
    {
        // Interfaces, abstract classes and structs are excluded. Ordinal ordering keeps the scan
        // order identical from run to run.
        return GetLoadableTypes(assembly)
            .Where(static type => type is not null && type.IsClass && !type.IsAbstract)
            .OrderBy(static type => type.FullName, StringComparer.Ordinal);
    }

    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // When some types fail to load, the scan continues with only the loadable ones. The
            // null slots are dropped.
            return exception.Types.Where(static type => type is not null)!;
        }
    }
}
