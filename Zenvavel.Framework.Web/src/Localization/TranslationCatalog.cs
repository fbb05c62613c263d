using System.Buffers;
using System.Collections.Frozen;
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// Immutable key → translation map for one language, with a frozen-dictionary fast path.
/// </summary>
[ImmutableObject(true)]
public sealed class TranslationCatalog
{
    public static readonly TranslationCatalog Empty = new(FrozenDictionary<string, string>.Empty);

    public TranslationCatalog(FrozenDictionary<string, string> entries) =>
        Entries = entries ?? FrozenDictionary<string, string>.Empty;

    public FrozenDictionary<string, string> Entries { get; }

    /// <summary>
    /// On a miss the value is null despite the non-nullable signature, so check the return value
    /// first.
    /// </summary>
    public bool TryGet(string key, out string value) => Entries.TryGetValue(key, out value!);

    /// <summary>Builds an immutable catalog (case-insensitive keys) from a dictionary.</summary>
    public static TranslationCatalog From(IDictionary<string, string> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        return new TranslationCatalog(
            entries.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Hybrid-cache serializer for <see cref="TranslationCatalog"/> (registered for interchange
/// with distributed cache backends; the translator also caches in-process).
/// </summary>
internal sealed class TranslationCatalogSerializer : IHybridCacheSerializer<TranslationCatalog>
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public TranslationCatalog Deserialize(ReadOnlySequence<byte> source)
    {
        var reader = new Utf8JsonReader(source);
        var dictionary = JsonSerializer.Deserialize<Dictionary<string, string>>(ref reader, Options);

        // JSON keeps no comparer, so the catalog is rebuilt through From to restore
        // case-insensitive lookup, and a JSON null yields Empty.
        return dictionary is null ? TranslationCatalog.Empty : TranslationCatalog.From(dictionary);
    }

    public void Serialize(TranslationCatalog value, IBufferWriter<byte> target)
    {
        ArgumentNullException.ThrowIfNull(value);

        using var writer = new Utf8JsonWriter(target);
        // Only the entries are written, as a plain JSON object that Deserialize reads back.
        JsonSerializer.Serialize(writer, value.Entries, Options);
    }
}
