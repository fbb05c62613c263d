using System.Collections.Frozen;
using Zenvavel.Framework.Core.Security.Registration;

namespace Zenvavel.Framework.Infrastructure.Security;

/// <summary>
/// Collects the <see cref="IRegistrationConfirmationChannelProvider" /> registrations and indexes the
/// confirmation channels they declare.
/// </summary>
/// <remarks>
/// <para>The providers are resolved as an enumerable, so every registration is discovered without this type —
/// or anything else in the framework — naming any of them. Creating this type validates the registrations: every
/// declared channel must carry a key and a display name, and a later registration of a key replaces an earlier
/// one. That turns an unnamed channel into a startup failure rather than a channel that is silently unreachable
/// at run time.</para>
/// </remarks>
internal sealed class RegistrationConfirmationChannelCatalog : IRegistrationConfirmationChannelCatalog
{
    private readonly FrozenDictionary<string, RegistrationConfirmationChannelDescriptor> _byKey;

    public RegistrationConfirmationChannelCatalog(
        IEnumerable<IRegistrationConfirmationChannelProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        // Keys compare ordinally, so keys that differ only in case are separate channels.
        var byKey = new Dictionary<string, RegistrationConfirmationChannelDescriptor>(StringComparer.Ordinal);

        foreach (var channel in providers.SelectMany(provider => provider.GetRegistrationConfirmationChannels()))
        {
            // Every declaration is checked, including one a later registration replaces. A key
            // that is empty or only whitespace stops construction.
            if (string.IsNullOrWhiteSpace(channel.Key))
            {
                throw new InvalidOperationException(
                    "A registration confirmation channel must declare a key.");
            }

            // A display name that is only whitespace is rejected just like a missing one.
            if (string.IsNullOrWhiteSpace(channel.DisplayName))
            {
                throw new InvalidOperationException(
                    $"Registration confirmation channel '{channel.Key}' must declare a display name.");
            }

            // Last registration for a key wins, matching ordinary service registration overriding.
            byKey[channel.Key] = channel;
        }

        // Find uses this ordinal comparer too, and it returns null for a null or empty key instead
        // of throwing.
        _byKey = byKey.ToFrozenDictionary(StringComparer.Ordinal);

        // Ordered by the declared order, then by key, so the listing is deterministic.
        All = _byKey.Values
            .OrderBy(channel => channel.Order)
            .ThenBy(channel => channel.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<RegistrationConfirmationChannelDescriptor> All { get; }

    /// <inheritdoc />
    public RegistrationConfirmationChannelDescriptor? Find(string key) =>
        string.IsNullOrEmpty(key) ? null : _byKey.GetValueOrDefault(key);
}
