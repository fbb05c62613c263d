using System.Collections.Frozen;
using System.Globalization;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// Resolves translations: the request culture's catalog is assembled from all
/// <see cref="ITranslationSource"/>s (each in-process and distributed-cached), ordered by
/// their <see cref="ITranslationSource.Order"/>; a specific culture falls back to its
/// neutral-language entries; the default text is the final fallback.
/// </summary>
/// <remarks>
/// Scoped = one per request: the loaded catalogs are memoized for the request.
/// Cross-request caching is the underlying <see cref="HybridCache"/>'s job
/// (tag <c>zenvavel-translations</c> for targeted invalidation).
/// </remarks>
internal sealed class Translator : ITranslator
{
    private readonly HybridCache _cache;
    private readonly IEnumerable<ITranslationSource> _sources;
    private readonly ITranslationUsageRecorder _recorder;
    private readonly ILogger<Translator> _logger;
    private readonly Dictionary<string, TranslationCatalog> _loaded;

    public Translator(
        HybridCache cache,
        IEnumerable<ITranslationSource> sources,
        ITranslationUsageRecorder recorder,
        ILogger<Translator> logger)
    {
        _cache = cache;
        _sources = sources;
        _recorder = recorder;
        _logger = logger;
        // The memo is keyed case-insensitively, so "de-AT" and "de-at" share one entry. It is a
        // plain Dictionary and relies on the per-request scope.
        _loaded = new(StringComparer.OrdinalIgnoreCase);
    }

    public string this[string key, string? defaultText = null] => Get(key, defaultText);

    public string Get(string key, string? defaultText = null) =>
        Resolve(CultureInfo.CurrentUICulture.Name, key, defaultText);

    public string GetIn(string culture, string key, string? defaultText = null) =>
        Resolve(culture, key, defaultText);

    public string Format(string key, string defaultText, params object[] arguments)
    {
        var text = Get(key, defaultText);
        // With no arguments the text is returned unformatted, so literal braces in it never raise.
        if (arguments is not { Length: > 0 })
        {
            return text;
        }

        try
        {
            return string.Format(CultureInfo.CurrentCulture, text, arguments);
        }
        catch (FormatException exception)
        {
            // an admin-authored format string with broken placeholders must not break the
            // page — show the (default) text instead
            _logger.LogWarning(exception, "Translation '{Key}' has an invalid format string.", key);

            return text;
        }
    }

    public bool Has(string key)
    {
        if (!TranslationConstants.IsValidKey(key))
        {
            return false;
        }

        return TryLookup(CultureInfo.CurrentUICulture.Name, key.Trim(), out _);
    }

    private string Resolve(string culture, string key, string? defaultText)
    {
        if (!TranslationConstants.IsValidKey(key))
        {
            // invalid keys are not recorded
            _logger.LogDebug("Ignoring invalid translation key '{Key}'.", key);

            // Invalid keys fall back to the default, then to the raw key, then to an empty string
            // when both are null.
            return defaultText ?? key ?? string.Empty;
        }

        var normalized = key.Trim();
        // The key is recorded before the lookup, so it is registered whether or not a translation
        // exists.
        _recorder.Record(normalized, defaultText);

        if (TryLookup(culture, normalized, out var translated))
        {
            return translated;
        }

        // no translation anywhere: the default text, else the key
        return defaultText ?? normalized;
    }

    private bool TryLookup(string culture, string key, out string value)
    {
        value = string.Empty;
        // The invariant culture has an empty name, so it finds nothing here and the default text
        // is used.
        if (string.IsNullOrWhiteSpace(culture))
        {
            return false;
        }

        if (Catalog(culture).TryGet(key, out value))
        {
            return true;
        }

        // de-AT → de: the neutral language catalog fills in what the specific one lacks
        var separator = culture.IndexOf('-', StringComparison.Ordinal);
        // A name with no '-' after its first character has no neutral parent, so the lookup stops
        // here.
        return separator > 0 && Catalog(culture[..separator]).TryGet(key, out value);
    }

    /// <summary>Per-request in-process memo on top of the distributed cache.</summary>
    private TranslationCatalog Catalog(string culture)
    {
        if (_loaded.TryGetValue(culture, out var catalog))
        {
            return catalog;
        }

        var loaded = LoadCatalog(culture);
        // Failures are memoized too, so after an error the Empty catalog stays in use for the rest
        // of the request.
        _loaded[culture] = loaded;

        return loaded;
    }

    private TranslationCatalog LoadCatalog(string culture)
    {
        try
        {
            return _cache.GetOrCreateAsync(
                $"zenvavel:translations:{culture.ToLowerInvariant()}",
                (_sources, culture),
                async (state, cancellationToken) =>
                    await BuildAsync(state.Item1, state.Item2, cancellationToken).ConfigureAwait(false),
                tags: ["zenvavel-translations"]).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // translation problems must never take a page down — fall back to defaults
            _logger.LogError(exception, "Loading translations for '{Culture}' failed; default texts are used.", culture);

            return TranslationCatalog.Empty;
        }
    }

    /// <summary>
    /// Merges all sources in ascending order; later (higher) sources override earlier ones.
    /// </summary>
    private static async Task<TranslationCatalog> BuildAsync(
        IEnumerable<ITranslationSource> sources,
        string culture,
        CancellationToken cancellationToken)
    {
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // OrderBy is stable, so sources with equal Order keep their registration order and the
        // later one wins.
        foreach (var source in sources.OrderBy(item => item.Order))
        {
            var entries = await source.LoadAsync(culture, cancellationToken).ConfigureAwait(false);
            foreach (var (key, value) in entries)
            {
                // Empty values are skipped so a higher source cannot blank out a lower one's text,
                // and keys are trimmed the same way lookups trim them.
                if (TranslationConstants.IsValidKey(key) && !string.IsNullOrEmpty(value))
                {
                    merged[key.Trim()] = value;
                }
            }
        }

        return TranslationCatalog.From(merged);
    }
}
