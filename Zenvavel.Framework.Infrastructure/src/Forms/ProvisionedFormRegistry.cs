/*
 * Builds an immutable id lookup of provisioned form descriptors from all providers at
 * construction, throwing on a null descriptor, an empty Guid or a repeated id.
 */
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Forms;

namespace Zenvavel.Framework.Infrastructure.Forms;

/// <summary>
/// Frozen registration-time index of every provisioned form contributed by registered modules.
/// Duplicate or empty identifiers fail construction.
/// </summary>
internal sealed class ProvisionedFormRegistry : IProvisionedFormRegistry
{
    private readonly FrozenDictionary<Guid, ProvisionedFormDescriptor> _byId;

    public ProvisionedFormRegistry(IEnumerable<IProvisionedFormProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        var byId = new Dictionary<Guid, ProvisionedFormDescriptor>();

        // Each provider's GetForms is enumerated once, in provider order.
        foreach (var descriptor in providers.SelectMany(static provider => provider.GetForms()))
        {
            ArgumentNullException.ThrowIfNull(descriptor);

            if (descriptor.Id == Guid.Empty)
                throw new InvalidOperationException($"Provisioned form '{descriptor.Name}' must declare a fixed id.");

            // TryAdd keeps the first descriptor for the error message, so it names both
            // conflicting forms.
            if (!byId.TryAdd(descriptor.Id, descriptor))
            {
                throw new InvalidOperationException(
                    $"Provisioned form id '{descriptor.Id}' is declared by more than one provider " +
                    $"('{byId[descriptor.Id].Name}' and '{descriptor.Name}').");
            }
        }

        _byId = byId.ToFrozenDictionary();
        // All holds the same descriptors as the lookup.
        All = [.. _byId.Values];
    }

    /// <inheritdoc />
    public IReadOnlyCollection<ProvisionedFormDescriptor> All { get; }

    /// <inheritdoc />
    public ProvisionedFormDescriptor? Find(Guid id)
        => _byId.GetValueOrDefault(id);
}
