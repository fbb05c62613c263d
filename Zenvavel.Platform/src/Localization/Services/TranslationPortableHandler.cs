/*
 * Adapts per-culture translation dictionaries to the portable export/import contract, keyed by a
 * culture code that must match one of the configured languages. Export wraps the dictionary JSON
 * from the translation service in an object holding the culture and an "entries" object.
 * Inspection and import both go through Read, which picks the culture from the import argument or
 * the payload and collects the string entries. Inspection only builds a plan, while import passes
 * the entries to the translation service with an overwrite flag taken from the import mode.
 */
using System.Globalization;
using System.Text.Json;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Portability;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Features.Localization.Models;
namespace Zenvavel.Platform.Features.Localization.Services;
/// <summary>
/// Portable adapter for the translation dictionaries. The culture is the stable identity,
/// and <c>kind</c> names the resource type.
/// </summary>
internal sealed class TranslationPortableHandler(TranslationService translations, ICultureContext cultures) : IPortableResourceHandler
{
    /// <summary>
    /// Used both as the name of the import option argument and as the payload property that carries
    /// the culture, so both sources are read with the same key.
    /// </summary>
    public const string CultureArgument = "culture";

    public string Kind => "translations";

    public async Task<PortableExport?> ExportAsync(string id, CancellationToken cancellationToken = default)
    {
        // An id that matches no configured language yields null rather than an empty export.
        var culture = Resolve(id);
        if (culture is null)
            return null;

        var json = await translations.ExportAsync(culture, cancellationToken).ConfigureAwait(false);
        // The service's dictionary is parsed and written out unchanged under "entries", giving a
        // payload shaped like {"culture": "...", "entries": {...}}.
        using var document = JsonDocument.Parse(json);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString(CultureArgument, culture);
            writer.WritePropertyName("entries");
            document.RootElement.WriteTo(writer);
            writer.WriteEndObject();
        }
        // The buffer is parsed again and the root is cloned so the returned element stays usable
        // after this document is disposed at method exit.
        using var payload = JsonDocument.Parse(stream.ToArray());
        return new PortableExport(InvariantFormatter.FormatInvariant($"ترجمه‌های {culture}"), payload.RootElement.Clone());
    }

    public async Task<PortableImportPlan> InspectAsync(
        PortableEnvelope envelope,
        PortableImportOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);
        var read = Read(envelope, options);
        if (read.IsFailure)
            return PortableImportPlan.Refused(read.Error.Message);
        var (culture, entries) = read.Value;
        // The count is formatted invariantly before digit conversion, so 12 entries become the
        // Persian-digit form of "12" in the messages.
        var added = entries.Count.ToString(CultureInfo.InvariantCulture).ToPersianDigits();
        // Overwrite resolves at import time, so inspection stays side-effect free.
        var action = options.Mode == PortableImportMode.CreateOnly ? PortableChangeAction.Skip : PortableChangeAction.Update;
        // The plan is built synchronously and wrapped in a completed task, and no service call
        // happens here.
        return await Task.FromResult(new PortableImportPlan
        {
            Name = culture,
            Message = options.Mode == PortableImportMode.CreateOnly
                ? InvariantFormatter.FormatInvariant($"{added} عبارت خوانده شد؛ فقط عبارت‌هایی که هنوز ترجمه ندارند پر می‌شوند.")
                : InvariantFormatter.FormatInvariant($"{added} عبارت خوانده شد و ترجمه‌های فعلی «{culture}» با آن‌ها جایگزین می‌شود."),
            Changes = [new PortableImportChange(action, culture, InvariantFormatter.FormatInvariant($"{added} عبارت"))],
        }).ConfigureAwait(false);
    }

    public async Task<Result<PortableImportOutcome>> ImportAsync(
        PortableEnvelope envelope,
        PortableImportOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);
        var read = Read(envelope, options);
        if (read.IsFailure)
            return Result.Failure<PortableImportOutcome>(read.Error);
        var (culture, entries) = read.Value;
        // Replacing mode asks the dictionary service to overwrite entries that already exist.
        var added = await translations.ImportAsync(new TranslationImportModel
        {
            Culture = culture,
            Json = JsonSerializer.Serialize(entries),
            Overwrite = options.Mode != PortableImportMode.CreateOnly,
        }, cancellationToken).ConfigureAwait(false);
        // A service failure is passed on unchanged; on success the outcome carries the resolved
        // culture twice, false, and the value returned by the service.
        return added.IsFailure
            ? Result.Failure<PortableImportOutcome>(added.Error)
            : Result.Success(new PortableImportOutcome(culture, culture, false, added.Value));
    }

    /// <summary>
    /// Accepts a bare key/value object whose values are all strings and wraps it as the entries payload.
    /// </summary>
    public PortableExport? TryReadLegacy(JsonElement document)
    {
        // Any value that is not a string rejects the whole document; an empty object passes here
        // and becomes an empty entries payload.
        if (document.ValueKind != JsonValueKind.Object)
            return null;

        foreach (var property in document.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.String)
                return null;
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            // No culture property is written, so importing this payload needs the culture to come
            // from the import argument.
            writer.WriteStartObject();
            writer.WritePropertyName("entries");
            document.WriteTo(writer);
            writer.WriteEndObject();
        }
        using var payload = JsonDocument.Parse(stream.ToArray());
        return new PortableExport("ترجمه‌ها", payload.RootElement.Clone());
    }

    private Result<(string Culture, Dictionary<string, string> Entries)> Read(
        PortableEnvelope envelope, PortableImportOptions options)
    {
        // The import argument wins over the payload's culture property; the payload is consulted
        // only when the argument is missing or unsupported.
        var culture = Resolve(options.Argument(CultureArgument)) ?? Resolve(Text(envelope.Payload, CultureArgument));
        if (culture is null)
            return Result.Failure<(string, Dictionary<string, string>)>(new Error("translation.invalid_culture", "زبان این فایل مشخص یا پشتیبانی‌شده نیست."));

        if (envelope.Payload.ValueKind != JsonValueKind.Object
            || !envelope.Payload.TryGetProperty("entries", out var entries)
            || entries.ValueKind != JsonValueKind.Object)
        {
            return Result.Failure<(string, Dictionary<string, string>)>(new Error("translation.invalid_json", "ساختار این فایل «کلید: مقدار» نیست."));
        }

        // Ordinal keys keep entries that differ only by case as separate keys, and a repeated key
        // keeps its last value.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in entries.EnumerateObject())
        {
            // Entries whose values are not strings are skipped silently rather than failing the
            // read.
            if (property.Value.ValueKind == JsonValueKind.String)
                map[property.Name] = property.Value.GetString() ?? string.Empty;
        }

        // Filtering can empty the map, so {"entries": {"a": 1}} ends with the empty failure, not a
        // success.
        return map.Count == 0
            ? Result.Failure<(string, Dictionary<string, string>)>(new Error("translation.empty", "هیچ عبارتی برای ورود یافت نشد."))
            : Result.Success((culture, map));
    }

    /// <summary>
    /// Returns the configured spelling, not the input: with a configured code "fa-IR", an input of
    /// " FA-ir " is trimmed, matched ignoring case and resolves to "fa-IR".
    /// </summary>
    private string? Resolve(string? culture)
        => string.IsNullOrWhiteSpace(culture)
            ? null
            : cultures.Languages.FirstOrDefault(language => string.Equals(language.Code, culture.Trim(), StringComparison.OrdinalIgnoreCase))?.Code;

    /// <summary>
    /// Returns null when the element is not an object, lacks the property, or holds a non-string
    /// value there.
    /// </summary>
    private static string? Text(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(property, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
