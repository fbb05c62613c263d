/*
 * Wraps exported resources in a JSON envelope and reads them back. Each public call first resolves
 * the kind to its registered descriptor and handler and checks the descriptor's permission. An
 * export asks the handler for a named payload, stamps it with the descriptor's kind and schema
 * version and the clock's time, and names the file from the descriptor's stem. Inspect and import
 * share one reader, which enforces the size limit, parses the JSON, validates an envelope or falls
 * back to the handler's legacy reader, and then passes a uniform envelope to the handler. Failures
 * come back as `Result` errors rather than exceptions.
 */
using System.Text;
using System.Text.Json;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Portability;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Framework.Infrastructure.Portability;

/// <summary>
/// Exports and imports portable resources through their kind's handler. Every call needs the kind's
/// permission. An exported file wraps the handler's payload as
/// <c>{"kind", "schemaVersion", "name", "exportedAtUtc", "payload"}</c>; an import accepts that
/// wrapper (of the same kind and no newer schema, within the kind's size limit) or, failing that,
/// whatever older unwrapped document the handler still reads.
/// </summary>
public sealed class PortabilityService(
    IPortableResourceRegistry registry,
    IEnumerable<IPortableResourceHandler> handlers,
    IPermissionChecker permissions,
    IClock clock) : IPortabilityService
{
    /// <summary>
    /// Web defaults apply camelCase naming, which leaves the envelope's already lowercase names as
    /// written. Indentation makes exported files readable by hand, at the cost of some size.
    /// </summary>
    private static readonly JsonSerializerOptions FileJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// The outcome is `unknown_kind`, `forbidden` or `not_found` as a failure, or a file whose
    /// content is the UTF-8 JSON envelope.
    /// </summary>
    public async Task<Result<PortableFile>> ExportAsync(string kind, string? id, CancellationToken cancellationToken = default)
    {
        var access = await ResolveAsync(kind, cancellationToken).ConfigureAwait(false);
        if (access.IsFailure)
        {
            return Result.Failure<PortableFile>(access.Error);
        }

        var (descriptor, handler) = access.Value;
        // A null id reaches the handler as an empty string; how the handler reads that is up to
        // the handler.
        var export = await handler.ExportAsync(id ?? string.Empty, cancellationToken).ConfigureAwait(false);
        if (export is null)
        {
            return Result.Failure<PortableFile>(new Error("portability.not_found", "موردی برای برون‌بری پیدا نشد."));
        }

        // An anonymous type fixes the property order as written, so every file starts with its
        // kind and schema version.
        var envelope = new
        {
            kind = descriptor.Kind,
            schemaVersion = descriptor.SchemaVersion,
            name = export.Name,
            exportedAtUtc = clock.UtcNow,
            payload = export.Payload,
        };
        var content = JsonSerializer.SerializeToUtf8Bytes(envelope, FileJson);
        // Example: stem "theme" and name "My Theme (v2)!" give "theme-my-theme-v2.json".
        return Result.Success(new PortableFile(FileName(descriptor.FileStem, export.Name), content));
    }

    public async Task<Result<PortableImportPlan>> InspectAsync(string kind, string json, PortableImportOptions options, CancellationToken cancellationToken = default)
    {
        var read = await ReadAsync(kind, json, cancellationToken).ConfigureAwait(false);
        if (read.IsFailure)
        {
            return Result.Failure<PortableImportPlan>(read.Error);
        }

        var (handler, envelope) = read.Value;
        // The handler's plan is always wrapped as a success; only reading the file can fail here.
        return Result.Success(await handler.InspectAsync(envelope, options, cancellationToken).ConfigureAwait(false));
    }

    public async Task<Result<PortableImportOutcome>> ImportAsync(string kind, string json, PortableImportOptions options, CancellationToken cancellationToken = default)
    {
        var read = await ReadAsync(kind, json, cancellationToken).ConfigureAwait(false);
        if (read.IsFailure)
        {
            return Result.Failure<PortableImportOutcome>(read.Error);
        }

        var (handler, envelope) = read.Value;
        // The handler's own result, success or failure, is returned unchanged.
        return await handler.ImportAsync(envelope, options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The descriptor comes from the registry, and the handler is the first one whose kind equals
    /// the descriptor's kind, ignoring case. A descriptor with no handler counts as an unknown
    /// kind, just as a missing descriptor does.
    /// </summary>
    private async Task<Result<(PortableResourceDescriptor Descriptor, IPortableResourceHandler Handler)>> ResolveAsync(string kind, CancellationToken cancellationToken)
    {
        var descriptor = registry.Find(kind);
        var handler = descriptor is null
            ? null
            : handlers.FirstOrDefault(candidate => string.Equals(candidate.Kind, descriptor.Kind, StringComparison.OrdinalIgnoreCase));
        if (descriptor is null || handler is null)
        {
            return Result.Failure<(PortableResourceDescriptor, IPortableResourceHandler)>(
                new Error("portability.unknown_kind", $"نوع «{kind}» برای برون‌بری و درون‌ریزی شناخته نشد."));
        }

        // A blank required permission means no check is made.
        if (!string.IsNullOrWhiteSpace(descriptor.RequiredPermission) &&
            !await permissions.IsGrantedAsync(descriptor.RequiredPermission, cancellationToken).ConfigureAwait(false))
        {
            return Result.Failure<(PortableResourceDescriptor, IPortableResourceHandler)>(
                new Error("portability.forbidden", "دسترسی لازم برای این کار را ندارید."));
        }

        return Result.Success((descriptor, handler));
    }

    private async Task<Result<(IPortableResourceHandler Handler, PortableEnvelope Envelope)>> ReadAsync(string kind, string json, CancellationToken cancellationToken)
    {
        // Access is resolved before the content is looked at, so a caller without permission
        // learns nothing about whether the file was valid.
        var access = await ResolveAsync(kind, cancellationToken).ConfigureAwait(false);
        if (access.IsFailure)
        {
            return Result.Failure<(IPortableResourceHandler, PortableEnvelope)>(access.Error);
        }

        var (descriptor, handler) = access.Value;
        if (string.IsNullOrWhiteSpace(json))
        {
            return Invalid("فایل خالی است.");
        }

        // The limit is checked in UTF-8 bytes rather than characters. For example, 1,000 Persian
        // letters take 2,000 bytes.
        if (Encoding.UTF8.GetByteCount(json) > descriptor.MaxBytes)
        {
            return Invalid("حجم فایل از حد مجاز بیشتر است.");
        }

        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            // The root is cloned because the document, and the memory behind its elements, is
            // released when the using block ends.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return Invalid("فایل JSON معتبری نیست.");
        }

        // Only an object with a non-empty string `kind` and a `payload` property counts as an
        // envelope. Anything else, including an envelope whose kind is empty, goes to the legacy
        // reader.
        if (root.ValueKind == JsonValueKind.Object &&
            TryGetString(root, "kind", out var fileKind) &&
            root.TryGetProperty("payload", out var payload))
        {
            if (!string.Equals(fileKind, descriptor.Kind, StringComparison.OrdinalIgnoreCase))
            {
                return Invalid($"این فایل از نوع «{fileKind}» است، نه «{descriptor.DisplayName}».");
            }

            // A missing or non-integer `schemaVersion` counts as 1. With descriptor version 2, a
            // file of version 3 is refused, while a file of version 1 is passed on as 1 for the
            // handler to upgrade.
            var schemaVersion = root.TryGetProperty("schemaVersion", out var version) && version.TryGetInt32(out var number) ? number : 1;
            if (schemaVersion > descriptor.SchemaVersion)
            {
                return Invalid("این فایل با نسخهٔ تازه‌تری ساخته شده و خوانده نمی‌شود.");
            }

            // An unparsable export time becomes null rather than a failure.
            DateTimeOffset? exportedAt = root.TryGetProperty("exportedAtUtc", out var exported) && exported.TryGetDateTimeOffset(out var at) ? at : null;
            return Result.Success((handler, new PortableEnvelope
            {
                Kind = descriptor.Kind,
                SchemaVersion = schemaVersion,
                Name = TryGetString(root, "name", out var name) ? name : string.Empty,
                ExportedAtUtc = exportedAt,
                Payload = payload,
            }));
        }

        // A legacy document is stamped with the current schema version and has no export time.
        var legacy = handler.TryReadLegacy(root);
        if (legacy is null)
        {
            return Invalid($"این فایل، فایل برون‌بری «{descriptor.DisplayName}» نیست.");
        }

        return Result.Success((handler, new PortableEnvelope
        {
            Kind = descriptor.Kind,
            SchemaVersion = descriptor.SchemaVersion,
            Name = legacy.Name,
            Payload = legacy.Payload,
        }));

        // Every content problem shares the `portability.invalid_file` code, and only the message
        // differs.
        static Result<(IPortableResourceHandler, PortableEnvelope)> Invalid(string message)
            => Result.Failure<(IPortableResourceHandler, PortableEnvelope)>(new Error("portability.invalid_file", message));
    }

    /// <summary>
    /// The method returns false, with an empty value, when the property is missing, is not a string
    /// or is an empty string.
    /// </summary>
    private static bool TryGetString(JsonElement element, string property, out string value)
    {
        value = element.TryGetProperty(property, out var found) && found.ValueKind == JsonValueKind.String ? found.GetString() ?? string.Empty : string.Empty;
        return value.Length > 0;
    }

    /// <summary>"stem-name.json", the name reduced to letters, digits and single dashes; "stem.json" when nothing is left.</summary>
    private static string FileName(string stem, string name)
    {
        var builder = new StringBuilder();
        foreach (var character in name)
        {
            // `IsLetterOrDigit` accepts any script, so a Persian name keeps its letters.
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
            else if (builder.Length > 0 && builder[^1] != '-')
            {
                // A separator is added only after a kept character and never twice in a row, so
                // leading separators and runs of separators collapse.
                builder.Append('-');
            }
        }

        var slug = builder.ToString().Trim('-');
        // A name made only of separators, such as "!!!", leaves nothing and falls back to the stem
        // alone.
        return slug.Length == 0 ? stem + ".json" : $"{stem}-{slug}.json";
    }
}
