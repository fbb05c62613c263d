using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>Wires message catalogs into the container.</summary>
public static class SmsCatalogServiceCollectionExtensions
{
    /// <summary>
    /// Registers one catalog interface, which is what a module does when it calls
    /// <c>AddSmsCatalog&lt;IStoreSms&gt;()</c> from its own Infrastructure layer.
    ///
    /// <para>
    /// Not <c>AddScoped&lt;TCatalog, TImplementation&gt;</c>: the catalog's implementation
    /// type does not exist until this method has proxied it. Registering the descriptor also
    /// hands the framework the template list in the same motion, so the admin screen and the
    /// strict validation see catalog messages without a second registration to forget.
    /// </para>
    ///
    /// <para>
    /// The proxy is resolved with the scope's own provider, so the send service it calls
    /// belongs to the same scope.
    /// </para>
    /// </summary>
    public static IServiceCollection AddSmsCatalog<TCatalog>(this IServiceCollection services)
        where TCatalog : class
    {
        ArgumentNullException.ThrowIfNull(services);

        // Matches on service type alone, so any existing registration of the interface, however it
        // was made, turns this call into a no-op.
        foreach (var existing in services)
        {
            if (existing.ServiceType == typeof(TCatalog))
            {
                // Already wired: proxying the interface twice registers two proxies and
                // lists every template of the catalog twice.
                return services;
            }
        }

        // Build runs before anything is added, so an invalid catalog throws and leaves the
        // collection unchanged.
        var plan = SmsCatalogPlan.Build(typeof(TCatalog));

        // The plan is built once and shared by this provider and every proxy resolved later.
        services.AddSingleton<ISmsTemplateProvider>(new SmsCatalogTemplateProvider(plan));

        // DispatchProxy.Create<TInterface, TProxy>() only accepts a TProxy with a public
        // parameterless constructor, which is why SmsCatalogProxy is public rather than
        // nested away.
        services.AddScoped<TCatalog>(provider => Create<TCatalog>(plan, provider));

        return services;
    }

    /// <summary>
    /// Registers every catalog interface declared in an assembly.
    ///
    /// The host calls this once with the module's Infrastructure assembly, next to
    /// <c>AddSmsTemplateProviders()</c>. It is the difference between writing the catalog
    /// interface and shipping it: without the call the admin panel does not list the
    /// catalog's templates and modules fail when they resolve the catalog.
    /// </summary>
    public static IServiceCollection AddSmsCatalogs(this IServiceCollection services, Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(assembly);

        // GetTypes throws if any type in the assembly fails to load, so one such type stops the
        // whole scan.
        foreach (var type in assembly.GetTypes())
        {
            // Only interfaces are taken. A class marked [SmsCatalog] is skipped here rather than
            // refused.
            if (type.IsInterface && type.GetCustomAttribute<SmsCatalogAttribute>() is not null)
            {
                AddSmsCatalog(services, type);
            }
        }

        return services;
    }

    private static void AddSmsCatalog(IServiceCollection services, Type catalogType)
    {
        // Same rule as the generic overload: an existing registration of the interface wins.
        foreach (var existing in services)
        {
            if (existing.ServiceType == catalogType)
            {
                return;
            }
        }

        var plan = SmsCatalogPlan.Build(catalogType);

        services.AddSingleton<ISmsTemplateProvider>(new SmsCatalogTemplateProvider(plan));
        services.AddScoped(catalogType, provider => Create(catalogType, plan, provider));
    }

    private static TCatalog Create<TCatalog>(SmsCatalogPlan plan, IServiceProvider services)
        where TCatalog : class
    {
        // The cast goes through object because the compiler cannot relate TCatalog to
        // SmsCatalogProxy. The created object is both.
        var proxy = DispatchProxy.Create<TCatalog, SmsCatalogProxy>();
        ((SmsCatalogProxy)(object)proxy).Initialize(plan, services);

        return proxy;
    }

    // The non-generic overload cannot name the type argument, so it is closed over with
    // MakeGenericMethod; it runs each time the catalog is resolved, not per send.
    private static object Create(Type catalogType, SmsCatalogPlan plan, IServiceProvider services) =>
        typeof(SmsCatalogServiceCollectionExtensions)
            .GetMethod(nameof(Create), BindingFlags.NonPublic | BindingFlags.Static,
                [typeof(SmsCatalogPlan), typeof(IServiceProvider)])!
            .MakeGenericMethod(catalogType)
            .Invoke(null, [plan, services])!;
}
