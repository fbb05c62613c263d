/*
 * Guards the dependency injection container and the MVC application parts while modules register
 * themselves. Capture takes an ordered copy of the service descriptors and application parts
 * before a module runs. TryValidate compares the live collections against that copy, and Rollback
 * can restore the copy. A descriptor counts as protected when its service type is one of the
 * listed host, licensing or update types, or an options interface built over a protected options
 * type. CaptureProtectedServices and RepinProtectedServices form a narrower second check that
 * restores the protected descriptors and then stops startup.
 */
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Configuration;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Installation;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Infrastructure.Updates;

namespace Zenvavel.Framework.Web.Modules;

internal static class ModuleServiceRegistrationGuard
{
    /// <summary>
    /// Exact service types that modules may not add, remove or reorder. They are matched by Type
    /// equality, so a registration under a derived interface is not caught by this set.
    /// </summary>
    private static readonly HashSet<Type> ProtectedServiceTypes = new()
    {
        typeof(IInstallationState),
        typeof(IClock),
        typeof(IWritableConfigStore),
        typeof(ISystemVersionProvider),
        typeof(IServerFingerprintProvider),
        typeof(IUpdateTrustAnchor),
        typeof(IDomainProofChallengeStore),
        typeof(IUpdatePackageVerifier),
        typeof(IUpdateServiceEndpoint),
        typeof(IUpdateServiceClient),
        typeof(IExtensionRepositoryClient),
        typeof(ISiteClockGuard),
        typeof(ISiteLeaseStore),
        typeof(ISiteLockState),
        typeof(ISiteEntitlements),
        typeof(ISiteSignalVerifier),
        typeof(ISiteLicenseSynchronizer),
        typeof(SiteRequestSigner),

        // Core host pipeline and security infrastructure.
        typeof(Microsoft.AspNetCore.Hosting.IStartupFilter),
        typeof(Microsoft.AspNetCore.Hosting.Server.IServer),
        typeof(Microsoft.Extensions.Hosting.IHost),
        typeof(Microsoft.Extensions.Hosting.IHostLifetime),
        typeof(Microsoft.Extensions.Hosting.IHostApplicationLifetime),
        typeof(Microsoft.Extensions.Hosting.IHostEnvironment),
        typeof(Microsoft.AspNetCore.Hosting.IWebHostEnvironment),
        typeof(Microsoft.AspNetCore.Http.IHttpContextAccessor),
        typeof(Microsoft.AspNetCore.Http.IHttpContextFactory),
        typeof(Microsoft.AspNetCore.Hosting.Builder.IApplicationBuilderFactory),
        typeof(ApplicationPartManager),
        typeof(Microsoft.Extensions.Configuration.IConfiguration),
        typeof(Microsoft.Extensions.Configuration.IConfigurationRoot),
        typeof(IServiceProvider),
        typeof(IServiceScopeFactory),
        typeof(IServiceProviderIsService),
        typeof(IServiceProviderIsKeyedService),
        typeof(System.Net.Http.IHttpClientFactory),
        typeof(System.Net.Http.IHttpMessageHandlerFactory)
    };

    /// <summary>
    /// Options classes guarded in two ways: when registered directly as a service, and when they
    /// are the type argument of one of the options interfaces below.
    /// </summary>
    private static readonly HashSet<Type> ProtectedOptionTypes =
    [
        typeof(UpdateOptions),
        typeof(Zenvavel.Framework.Core.Options.TrustedProxyOptions),
        typeof(Microsoft.AspNetCore.Builder.ForwardedHeadersOptions)
    ];

    /// <summary>
    /// Open generic definitions of the Microsoft.Extensions.Options interfaces. A registration
    /// closed over a protected options type, such as IConfigureOptions&lt;UpdateOptions&gt;, is
    /// itself protected.
    /// </summary>
    private static readonly HashSet<Type> OptionsServiceDefinitions =
    [
        typeof(Microsoft.Extensions.Options.IOptions<>),
        typeof(Microsoft.Extensions.Options.IOptionsSnapshot<>),
        typeof(Microsoft.Extensions.Options.IOptionsMonitor<>),
        typeof(Microsoft.Extensions.Options.IOptionsFactory<>),
        typeof(Microsoft.Extensions.Options.IOptionsMonitorCache<>),
        typeof(Microsoft.Extensions.Options.IConfigureOptions<>),
        typeof(Microsoft.Extensions.Options.IConfigureNamedOptions<>),
        typeof(Microsoft.Extensions.Options.IPostConfigureOptions<>),
        typeof(Microsoft.Extensions.Options.IValidateOptions<>),
        typeof(Microsoft.Extensions.Options.IOptionsChangeTokenSource<>)
    ];

    /// <summary>
    /// ToArray copies both collections, so later changes to the live collections leave the snapshot
    /// as it was. The descriptor and part objects are shared, which the reference comparisons below
    /// rely on.
    /// </summary>
    internal static ModuleCompositionSnapshot Capture(
        IServiceCollection services,
        ApplicationPartManager partManager)
        => new(
            services.ToArray(),
            partManager.ApplicationParts.ToArray());

    /// <summary>
    /// Keeps the protected descriptors in their current order, for RepinProtectedServices to
    /// compare against later.
    /// </summary>
    internal static ProtectedServiceSnapshot CaptureProtectedServices(IServiceCollection services)
    {
        var protectedServices = new List<ServiceDescriptor>();
        protectedServices.AddRange(services.Where(IsProtected));

        return new ProtectedServiceSnapshot(protectedServices);
    }

    internal static bool TryValidate(
        IServiceCollection services,
        ApplicationPartManager partManager,
        ModuleCompositionSnapshot baseline,
        out string? error)
    {
        // Descriptors are compared by reference. A module that builds a new descriptor with the
        // same type and lifetime as a baseline one still counts as having added a service.
        var baselineServices = new HashSet<ServiceDescriptor>(
            baseline.Services,
            ReferenceEqualityComparer.Instance);
        // Names are made distinct and sorted ordinally so the message is stable. Two new IClock
        // registrations are reported once.
        var addedProtectedServices = services
            .Where(descriptor => !baselineServices.Contains(descriptor) && IsProtected(descriptor))
            .Select(descriptor => FriendlyName(descriptor.ServiceType))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

        if (addedProtectedServices.Length > 0)
        {
            error =
                "Module registration rejected: protected service(s) " +
                string.Join(", ", addedProtectedServices) +
                " cannot be registered, replaced, or decorated by a plugin or theme.";
            return false;
        }

        // This catches what the first check cannot: a baseline descriptor that was removed, moved,
        // or added again as the same instance. With baseline protected [A, B] and current [B, A],
        // nothing is new, but the sequences differ.
        var expectedProtectedServices = baseline.Services
            .Where(IsProtected)
            .ToArray();
        var currentProtectedServices = services
            .Where(IsProtected)
            .ToArray();

        if (!ReferenceSequenceEqual(expectedProtectedServices, currentProtectedServices))
        {
            error =
                "Module registration rejected: an existing protected licensing or host service was removed, duplicated, or reordered.";
            return false;
        }

        // Parts a module adds may appear anywhere. Only the presence and relative order of the
        // baseline parts is checked.
        if (!ContainsUnchangedBaselineParts(baseline.ApplicationParts, partManager.ApplicationParts))
        {
            error =
                "Module registration rejected: an existing MVC application part was removed, duplicated, or reordered.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Puts both collections back to the snapshot in its original order, which drops everything
    /// added since then, unprotected services and parts included.
    /// </summary>
    internal static void Rollback(
        IServiceCollection services,
        ApplicationPartManager partManager,
        ModuleCompositionSnapshot baseline)
    {
        services.Clear();

        foreach (var descriptor in baseline.Services)
        {
            services.Add(descriptor);
        }

        partManager.ApplicationParts.Clear();

        foreach (var part in baseline.ApplicationParts)
        {
            partManager.ApplicationParts.Add(part);
        }
    }

    /// <summary>
    /// Returns quietly when the protected descriptors are still the baseline instances in the same
    /// order. Otherwise it restores them and throws, so startup does not continue past this call.
    /// </summary>
    internal static void RepinProtectedServices(
        IServiceCollection services,
        ProtectedServiceSnapshot baseline)
    {
        var currentProtectedServices = services
            .Where(IsProtected)
            .ToArray();

        if (ReferenceSequenceEqual(baseline.Services, currentProtectedServices))
        {
            return;
        }

        // Walks backwards so that RemoveAt does not shift indices still to be visited. This also
        // removes protected descriptors that were never in the baseline.
        for (var index = services.Count - 1; index >= 0; index--)
        {
            if (IsProtected(services[index]))
            {
                services.RemoveAt(index);
            }
        }

        // The baseline protected descriptors are appended at the end of the collection, not
        // returned to their former positions.
        foreach (var descriptor in baseline.Services)
        {
            services.Add(descriptor);
        }

        throw new InvalidOperationException(
            "Protected licensing and host services changed outside a module registration transaction. " +
            "The trusted registrations were restored and startup was stopped.");
    }

    private static bool IsProtected(ServiceDescriptor descriptor)
        => IsProtectedServiceType(descriptor.ServiceType);

    private static bool IsProtectedServiceType(Type serviceType)
    {
        // A direct match on the type itself, which includes an options class registered as a plain
        // service.
        if (ProtectedServiceTypes.Contains(serviceType) ||
            ProtectedOptionTypes.Contains(serviceType))
        {
            return true;
        }

        if (!serviceType.IsGenericType)
        {
            return false;
        }

        var definition = serviceType.GetGenericTypeDefinition();
        if (!OptionsServiceDefinitions.Contains(definition))
        {
            return false;
        }

        // An open generic options registration applies to every options
        // type, the protected ones included.
        if (serviceType.IsGenericTypeDefinition)
        {
            return true;
        }

        // Only a closed options interface whose argument is a protected options type counts.
        // IOptionsMonitor<ForwardedHeadersOptions> is protected, and the same interface over an
        // unlisted options type is not.
        return serviceType.GetGenericArguments().Any(ProtectedOptionTypes.Contains);
    }

    private static bool ContainsUnchangedBaselineParts(
        IReadOnlyList<ApplicationPart> expected,
        IList<ApplicationPart> current)
    {
        // With baseline [A, B]: current [A, X, B] keeps [A, B] and passes. Current [B, A] fails on
        // order, and [A, A, B] keeps three entries and fails on count.
        var baselineParts = new HashSet<ApplicationPart>(expected, ReferenceEqualityComparer.Instance);
        var retainedParts = current.Where(baselineParts.Contains).ToArray();
        return ReferenceSequenceEqual(expected, retainedParts);
    }

    private static bool ReferenceSequenceEqual<T>(
        IReadOnlyList<T> expected,
        IReadOnlyList<T> actual)
        where T : class
    {
        // A count mismatch means an entry was added or removed. Checking it first also keeps the
        // loop from indexing past the shorter list.
        if (expected.Count != actual.Count)
        {
            return false;
        }

        for (var index = 0; index < expected.Count; index++)
        {
            if (!ReferenceEquals(expected[index], actual[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// FullName can be null for some types, so Name is the fallback.
    /// </summary>
    private static string FriendlyName(Type type)
        => type.FullName ?? type.Name;
}

/// <summary>
/// Holds the copies made by Capture. The lists are independent of the live collections, but their
/// elements are the same instances.
/// </summary>
internal sealed record ModuleCompositionSnapshot(
    IReadOnlyList<ServiceDescriptor> Services,
    IReadOnlyList<ApplicationPart> ApplicationParts);

internal sealed record ProtectedServiceSnapshot(
    IReadOnlyList<ServiceDescriptor> Services);
