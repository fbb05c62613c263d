/*
 * Builds one case-insensitive lookup of registration-source descriptors from every injected
 * provider, then answers lookups from it. The constructor does all the work once: it flattens the
 * providers in enumeration order, rejects any bad key, freezes the map and precomputes All.
 * Resolve reads the frozen map and, for an empty or unknown key, builds a placeholder descriptor
 * instead of failing. BuiltInRegistrationSourceProvider supplies a default set of sources with
 * orders 10 to 90.
 */
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Security.ExternalAuth;

namespace Zenvavel.Framework.Infrastructure.Security;

/// <summary>
/// The single catalog: aggregates every provider, validates keys, and freezes the result for fast,
/// case-insensitive lookup. Display data (name/icon/colour/order) lives only in the providers.
/// </summary>
internal sealed class RegistrationSourceCatalog : IRegistrationSourceCatalog
{
    private readonly FrozenDictionary<string, RegistrationSourceDescriptor> _byKey;

    public RegistrationSourceCatalog(IEnumerable<IRegistrationSourceProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        // Keys are compared with OrdinalIgnoreCase, so "Google" and "google" land in the same
        // slot.
        var map = new Dictionary<string, RegistrationSourceDescriptor>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in providers.SelectMany(provider => provider.GetRegistrationSources()))
        {
            // One invalid key from any provider throws here, so the whole catalog fails to build
            // rather than silently dropping that source.
            if (!RegistrationSources.IsValidKey(source.Key))
                throw new InvalidOperationException(
                    $"Registration source key '{source.Key}' is invalid. Use lowercase letters, " +
                    $"digits, '.', '-', or '_', at most {32} characters.");

            // Last registration wins, so a later provider can replace a descriptor.
            map[source.Key] = source;
        }

        // Freezing suits this map because it is filled once here and only read afterwards.
        _byKey = map.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

        var ordered = new List<RegistrationSourceDescriptor>();
        // The ordinal ThenBy on Key gives ties a fixed order, for example two sources with Order
        // 20 keyed "google" and "github" list "github" first.
        ordered.AddRange(_byKey.Values.OrderBy(source => source.Order)
            .ThenBy(source => source.Key, StringComparer.Ordinal));
        All = ordered.AsReadOnly();
    }

    public IReadOnlyList<RegistrationSourceDescriptor> All { get; }

    /// <summary>
    /// A known, non-empty key returns its registered descriptor. Otherwise a new descriptor is
    /// built on every call. A null key gets Key "local" but the placeholder name, not the
    /// registered local entry. An empty key keeps "" as its Key. An unknown key such as "facebook"
    /// shows as its own display name.
    /// </summary>
    public RegistrationSourceDescriptor Resolve(string? key)
        => !string.IsNullOrEmpty(key) && _byKey.TryGetValue(key, out var descriptor)
            ? descriptor
            : new RegistrationSourceDescriptor
            {
                // Order 900 places fallback rows after the built-ins.
                Key = key ?? "local",
                DisplayName = string.IsNullOrEmpty(key) ? "نامشخص" : key,
                Icon = "bi-question-circle",
                Order = 900
            };
}

/// <summary>The fallback set of registration sources. Applications may add or override their own.</summary>
internal sealed class BuiltInRegistrationSourceProvider : IRegistrationSourceProvider
{
    /// <summary>
    /// These orders run from 10 to 90 in steps of ten, all below the fallback's 900, so an
    /// application provider can fit sources between them or reuse a key to replace one.
    /// </summary>
    public IEnumerable<RegistrationSourceDescriptor> GetRegistrationSources() =>
    [
        new()
        {
            Key = "local",
            DisplayName = "ثبت\u200cنام در سایت",
            Icon = "bi-pencil-square",
            BadgeCssClass = "bg-primary-subtle text-primary",
            Order = 10
        },
        new()
        {
            Key = "google",
            DisplayName = "گوگل (جیمیل)",
            Icon = "bi-google",
            BadgeCssClass = "bg-danger-subtle text-danger",
            Order = 20
        },
        new()
        {
            Key = "yahoo",
            DisplayName = "یاهو",
            Icon = "bi-envelope-at",
            BadgeCssClass = "bg-purple-subtle text-purple",
            Order = 30
        },
        new()
        {
            Key = "microsoft",
            DisplayName = "مایکروسافت",
            Icon = "bi-microsoft",
            BadgeCssClass = "bg-info-subtle text-info",
            Order = 40
        },
        new()
        {
            Key = "github",
            DisplayName = "گیت\u200cهاب",
            Icon = "bi-github",
            BadgeCssClass = "bg-dark-subtle text-dark",
            Order = 50
        },
        new()
        {
            Key = "admin",
            DisplayName = "ایجاد توسط مدیر",
            Icon = "bi-shield-lock",
            BadgeCssClass = "bg-warning-subtle text-warning",
            Order = 60
        },
        new()
        {
            Key = "installer",
            DisplayName = "نصب\u200cکننده",
            Icon = "bi-box-seam",
            BadgeCssClass = "bg-secondary-subtle text-secondary",
            Order = 70
        },
        new()
        {
            Key = "api",
            DisplayName = "API",
            Icon = "bi-braces",
            BadgeCssClass = "bg-success-subtle text-success",
            Order = 80
        },
        new()
        {
            Key = "import",
            DisplayName = "درون\u200cریزی",
            Icon = "bi-upload",
            BadgeCssClass = "bg-secondary-subtle text-secondary",
            Order = 90
        }
    ];
}
