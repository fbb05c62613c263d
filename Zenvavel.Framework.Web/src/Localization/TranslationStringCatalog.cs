/*
 * Builds one read-only, case-insensitive lookup of translatable string definitions from every
 * registered provider, rejecting invalid keys when constructed. Keys are trimmed before storage,
 * so Find trims its argument to match, and All lists the same definitions in ordinal key order.
 */
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// Merges every <see cref="ITranslationStringProvider"/> into one catalog of defined keys.
/// </summary>
internal sealed class TranslationStringCatalog : ITranslationStringCatalog
{
    private readonly FrozenDictionary<string, TranslationStringDefinition> _byKey;

    public TranslationStringCatalog(IEnumerable<ITranslationStringProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        var merged = new Dictionary<string, TranslationStringDefinition>(StringComparer.OrdinalIgnoreCase);
        // A provider that returns null contributes nothing instead of failing.
        foreach (var definition in providers.SelectMany(provider => provider.GetStrings() ?? []))
        {
            // A single null or invalid definition makes the constructor throw, so no catalog is
            // built.
            if (definition is null || !TranslationConstants.IsValidKey(definition.Key))
            {
                throw new InvalidOperationException(
                    $"Translatable string key '{definition?.Key}' is invalid: keys must be non-empty, " +
                    $"whitespace-free, and at most {256} characters.");
            }

            // last registration wins (same key from several providers is one logical string)
            merged[definition.Key.Trim()] = definition with { Key = definition.Key.Trim() };
        }

        _byKey = merged.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
        // Keys differing only in case are already merged into one, so this ordinal sort meets each
        // key once.
        All = [.. _byKey.Values.OrderBy(
            item => item.Key,
            StringComparer.Ordinal)];
    }

    public IReadOnlyList<TranslationStringDefinition> All { get; }

    /// <summary>
    /// A null or blank key returns null without a lookup.
    /// </summary>
    public TranslationStringDefinition? Find(string key) =>
        string.IsNullOrWhiteSpace(key) ? null : _byKey.GetValueOrDefault(key.Trim());
}
