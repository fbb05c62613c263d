/*
 * Loads a module's entry assembly into a load context of its own, adds the assembly's MVC
 * application parts, then creates and runs every concrete registrar type that has a public
 * parameterless constructor against a builder over the shared service collection. A baseline of
 * services and parts is taken before anything changes. Any exception other than out-of-memory, or
 * a failed guard validation, rolls the collection and parts back to that baseline and returns
 * false with a reason. The load context sends shared assemblies to the host, so the module and the
 * host see the same interface types.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Zenvavel.Framework.Web.Composition;

namespace Zenvavel.Framework.Web.Modules;

/// <summary>
/// Loads a module's entry assembly into its own load context, adds its controllers and views to MVC and
/// runs each <see cref="IFeatureRegistrar"/> it declares. A module that touches a protected registration
/// or an existing application part is rolled back and refused.
/// </summary>
internal static class ModuleActivation
{
    public static bool TryActivate(
        string moduleDirectory,
        string entryAssembly,
        IServiceCollection services,
        IConfiguration configuration,
        IWebHostEnvironment environment,
        out Assembly? assembly,
        out string? error)
    {
        assembly = null;
        var path = Path.Combine(moduleDirectory, entryAssembly);
        if (!File.Exists(path))
        {
            error = "The entry assembly '" + entryAssembly + "' is missing.";
            return false;
        }

        // The part manager is the last ApplicationPartManager registered as an instance; if it is
        // registered some other way, or MVC is not yet added, this reads as null and the module is
        // refused.
        var partManager = services.LastOrDefault(service => service.ServiceType == typeof(ApplicationPartManager))?.ImplementationInstance as ApplicationPartManager;
        if (partManager is null)
        {
            error = "MVC must be added before modules load.";
            return false;
        }

        // Taken before the assembly loads or any part is added, because Rollback restores exactly
        // this state; a later capture would leave the module's first changes in place.
        var baseline = ModuleServiceRegistrationGuard.Capture(services, partManager);
        try
        {
            assembly = new ModuleLoadContext(path).LoadFromAssemblyPath(path);
            foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
            {
                partManager.ApplicationParts.Add(part);
            }

            var builder = new ZenvavelBuilder(services, configuration, environment);
            // Ordering by full name keeps registrars running in the same order on every start;
            // types without a public parameterless constructor are skipped without error.
            foreach (var registrarType in assembly.GetTypes()
                         .Where(type => typeof(IFeatureRegistrar).IsAssignableFrom(type) && type is { IsAbstract: false, IsInterface: false }
                             && type.GetConstructor(Type.EmptyTypes) is not null)
                         .OrderBy(type => type.FullName, StringComparer.Ordinal))
            {
                ((IFeatureRegistrar)Activator.CreateInstance(registrarType)!).Register(builder);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ModuleServiceRegistrationGuard.Rollback(services, partManager, baseline);
            assembly = null;
            // GetBaseException gives the innermost exception, so a failure wrapped by reflection
            // reports its own cause.
            error = "Loading failed: " + exception.GetBaseException().Message;
            return false;
        }

        // Validation runs only after every registrar has finished; it fills error, which is
        // returned unchanged after the rollback.
        if (!ModuleServiceRegistrationGuard.TryValidate(services, partManager, baseline, out error))
        {
            ModuleServiceRegistrationGuard.Rollback(services, partManager, baseline);
            assembly = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Resolves the module's private dependencies from its folder; anything the host already provides
    /// (the framework, the platform, shared packages) comes from the host so types stay shared.
    /// </summary>
    private sealed class ModuleLoadContext(string entryPath) : AssemblyLoadContext(Path.GetFileNameWithoutExtension(entryPath))
    {
        private readonly AssemblyDependencyResolver _resolver = new(entryPath);

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            // Returning null lets the default context supply an assembly the host already has,
            // keeping types such as IFeatureRegistrar identical on both sides; a second copy would
            // make the registrar cast fail.
            if (Default.Assemblies.Any(loaded => AssemblyName.ReferenceMatchesDefinition(loaded.GetName(), assemblyName)))
            {
                return null;
            }

            try
            {
                // Host-resolvable assemblies are preferred; only when the default context cannot
                // find the file does the module's dependency file pick a path inside its folder.
                return Default.LoadFromAssemblyName(assemblyName);
            }
            catch (FileNotFoundException)
            {
                var path = _resolver.ResolveAssemblyToPath(assemblyName);
                return path is null ? null : LoadFromAssemblyPath(path);
            }
        }

        /// <summary>
        /// Native libraries come only from the module's dependency file; returning IntPtr.Zero
        /// leaves the runtime's default probing to handle the rest.
        /// </summary>
        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
        {
            var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            return path is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
        }
    }
}
