using System.Collections.Generic;
using System.Linq;
using Zenvavel.Framework.Core.Maintenance;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
/// The ordered provider set behind <see cref="IMaintenanceBypassRegistry"/>, built from the
/// registered <see cref="IMaintenanceBypassProvider"/>s and walked by <see cref="MaintenanceGate"/>.
/// </summary>
/// <remarks>
/// <see cref="IsEmpty"/> lets callers skip the provider walk entirely when nothing registered a
/// provider.
/// </remarks>
public sealed class MaintenanceBypassRegistry : IMaintenanceBypassRegistry
{
    /// <summary>
    /// Provider Order and Name are read once here; the sorted array is fixed for the registry's
    /// lifetime, so providers registered later are never seen.
    /// </summary>
    public MaintenanceBypassRegistry(IEnumerable<IMaintenanceBypassProvider> providers)
    {
        // A null sequence throws, while an empty one is valid and simply leaves IsEmpty true.
        ArgumentNullException.ThrowIfNull(providers);

        // Sorted by Order, then name, so the walk does not depend on registration order.
        Providers = providers
            .OrderBy(static provider => provider.Order)
            .ThenBy(static provider => provider.Name, System.StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>The providers, sorted by <see cref="IMaintenanceBypassProvider.Order"/> then name.</summary>
    public IReadOnlyList<IMaintenanceBypassProvider> Providers { get; }

    /// <summary>True when no provider is registered.</summary>
    public bool IsEmpty => Providers.Count == 0;
}
