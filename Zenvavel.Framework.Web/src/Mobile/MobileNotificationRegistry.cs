using System.Collections.Frozen;
using System.Text.RegularExpressions;

using Zenvavel.Framework.Core.Mobile;

namespace Zenvavel.Framework.Web.Mobile;

/// <summary>
/// The notification sources every module offers, indexed by key. Built once from the
/// registered <see cref="IMobileNotificationSourceProvider"/> instances; a duplicate key is a
/// startup error, for the same reason a duplicate screen key is one.
/// </summary>
public sealed partial class MobileNotificationRegistry : IMobileNotificationRegistry
{
    private readonly FrozenDictionary<string, IMobileNotificationSource> _sources;

    /// <summary>
    /// Indexes the given sources. Throws while the host is wiring itself — a module declaring
    /// the same key twice is a bug in a module, not a condition to tolerate at runtime.
    /// </summary>
    public MobileNotificationRegistry(IEnumerable<IMobileNotificationSourceProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        var byKey = new Dictionary<string, IMobileNotificationSource>(StringComparer.OrdinalIgnoreCase);

        // Providers are walked in enumeration order, so the error names the earlier registration
        // as the previous one.
        foreach (var source in providers.SelectMany(provider => provider.GetSources()))
        {
            var descriptor = source.Descriptor;
            var origin = source.GetType().FullName;
            // Runs before the duplicate check, so a key that fails the pattern is reported as
            // malformed rather than as a duplicate.
            Validate(descriptor, origin!);

            // Keys are compared without regard to case, so "Orders" and "orders" clash even though
            // the pattern only lets lowercase keys pass.
            if (byKey.TryGetValue(descriptor.Key, out var previous))
            {
                throw new InvalidOperationException(
                    $"Two modules declare the mobile notification source '{descriptor.Key}': " +
                    $"{previous.GetType().FullName} and {origin}. Source keys must be unique — " +
                    "one of them has to be renamed.");
            }

            byKey[descriptor.Key] = source;
        }

        // Frozen once construction is done; lookups after startup only read it.
        _sources = byKey.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

        // The Key tiebreak makes the order stable when two sources share the same Order.
        All =
        [
            .. byKey.Values
                .OrderBy(source => source.Descriptor.Order)
                .ThenBy(source => source.Descriptor.Key, StringComparer.Ordinal)
        ];
    }

    /// <inheritdoc />
    public IReadOnlyList<IMobileNotificationSource> All { get; }

    /// <inheritdoc />
    public IMobileNotificationSource? Find(string key) =>
        string.IsNullOrWhiteSpace(key) ? null : _sources.GetValueOrDefault(key);

    private static void Validate(MobileNotificationSourceDescriptor descriptor, string origin)
    {
        // A null key is matched as empty, so it fails the pattern and is reported with this
        // message.
        if (!KeyPattern().IsMatch(descriptor.Key ?? string.Empty))
        {
            throw new InvalidOperationException(
                origin + " declares the mobile notification source key '" + descriptor.Key + "', " +
                "which is not url-safe. Keys match [a-z0-9][a-z0-9._-]* and are at most 64 " +
                "characters, because the app stores the operator's on/off choice under this key.");
        }

        if (string.IsNullOrWhiteSpace(descriptor.Title))
        {
            throw new InvalidOperationException(
                $"The mobile notification source '{descriptor.Key}' ({origin}) has no title, so its " +
                "row in the app's notification settings would have nothing to say.");
        }

        if (string.IsNullOrWhiteSpace(descriptor.Permission))
        {
            throw new InvalidOperationException(
                $"No permission governs the mobile notification source '{descriptor.Key}' ({origin}). " +
                "Declare one; a badge is a disclosure like any other, and an absent name reads to " +
                "the app as a yes.");
        }
    }

    /// <summary>
    /// The first character plus at most 63 more makes 64 characters at most; uppercase never
    /// matches.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyPattern();
}
