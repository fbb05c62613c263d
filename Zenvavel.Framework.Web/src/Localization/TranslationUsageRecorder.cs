using System.Collections.Concurrent;
using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// Process-local usage register — the bounded, deduplicating stand-in for what a code
/// extractor does statically. Lives as a singleton because the translator is scoped
/// (one instance per request).
/// </summary>
internal sealed class TranslationUsageRecorder : ITranslationUsageRecorder
{
    /// <summary>
    /// This caps the distinct keys held between drains, and once it is reached new keys are ignored
    /// until Drain removes entries. The count check is not atomic, so racing adds can pass it
    /// slightly.
    /// </summary>
    private const int Capacity = 20_000;

    /// <summary>
    /// The comparer is ordinal, unlike the case-insensitive catalogs, so "A" and "a" are recorded
    /// as two keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, string?> _seen = new(StringComparer.Ordinal);

    public void Record(string key, string? defaultText)
    {
        if (string.IsNullOrEmpty(key) || _seen.Count >= Capacity)
        {
            return;
        }

        var normalizedDefault = defaultText ?? string.Empty;
        // Long defaults are cut to their first 4000 characters.
        if (normalizedDefault.Length > 4000)
        {
            normalizedDefault = normalizedDefault[..4000];
        }

        // first seen default wins; a racing second add is simply dropped
        _seen.TryAdd(key, normalizedDefault);
    }

    /// <inheritdoc />
    public IReadOnlyList<TranslationStringDefinition> Drain()
    {
        // TryRemove per key: atomic, so concurrent records are either drained now or stay
        // for the next drain — never lost (enumerate-then-clear would drop late writers)
        if (_seen.IsEmpty)
        {
            return [];
        }

        var drained = new List<TranslationStringDefinition>(_seen.Count);
        foreach (var key in _seen.Keys)
        {
            if (_seen.TryRemove(key, out var defaultText))
            {
                drained.Add(new TranslationStringDefinition(key, defaultText));
            }
        }

        return drained;
    }
}
