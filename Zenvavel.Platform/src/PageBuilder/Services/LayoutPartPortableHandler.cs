/*
 * Converts one header or footer to and from a portable JSON payload of the form {kind, nodes},
 * where ExportAsync writes that shape and TryRead reads it back. InspectAsync and ImportAsync take
 * the same steps: read the payload, choose a name, then look for an existing part to act on. That
 * way the plan shown before an import matches what the import then does. Storage and lookup go
 * through the injected LayoutPartService.
 */
using System.Text.Json;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Portability;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Platform.Features.PageBuilder.Models;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>
/// Transports one header or footer as a portable resource.
/// </summary>
internal sealed class LayoutPartPortableHandler(LayoutPartService parts) : IPortableResourceHandler
{
    /// <summary>
    /// Identifier that routes portable resources of this kind to this handler.
    /// </summary>
    public string Kind => "layout-part";

    /// <summary>
    /// Returns null rather than failing when the id is not a GUID or no part exists for it.
    /// </summary>
    public async Task<PortableExport?> ExportAsync(string id, CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(id, out var partId))
        {
            return null;
        }

        var part = await parts.GetForExportAsync(partId, cancellationToken).ConfigureAwait(false);
        if (part is null)
        {
            return null;
        }

        // The stored node JSON is embedded as a parsed element, so it is written as nested JSON
        // rather than as an escaped string.
        var payload = JsonSerializer.Serialize(new
        {
            kind = KindName(part.Value.Kind),
            nodes = JsonDocument.Parse(part.Value.NodesJson).RootElement,
        });

        // The payload is parsed again and its root cloned, so the returned element stays valid
        // after this document is disposed at the end of the method.
        using var document = JsonDocument.Parse(payload);
        return new PortableExport(part.Value.Name, document.RootElement.Clone());
    }

    public async Task<PortableImportPlan> InspectAsync(PortableEnvelope envelope, PortableImportOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);

        // A payload TryRead rejects produces a refused plan with a message rather than an
        // exception.
        if (!TryRead(envelope.Payload, out var kind, out var nodes))
        {
            return PortableImportPlan.Refused("ساختار این فایل با یک هدر یا فوتر سازگار نیست.");
        }

        var name = ChooseName(envelope, options);
        var existing = await FindTargetAsync(name, kind, options, cancellationToken).ConfigureAwait(false);
        // The element count is the number of top-level nodes, so three root nodes show as 3
        // elements even if they have children.
        var elements = nodes.ValueKind == JsonValueKind.Array ? nodes.GetArrayLength() : 1;
        var label = $"{name} ({KindLabel(kind)})";

        // Replace or SkipIfPresent only take effect when a target was found; every other case,
        // including CreateNew, is planned as a new part.
        return existing is not null && options.Mode == PortableImportMode.Replace
            ? new PortableImportPlan
            {
                Name = name,
                Message = $"طرح «{name}» جایگزین می\u200cشود و هر صفحه\u200cای که از آن استفاده می\u200cکند به\u200cروز می\u200cشود.",
                Changes = [new PortableImportChange(PortableChangeAction.Update, label, ElementCount(elements))],
            }
            : existing is not null && options.Mode == PortableImportMode.SkipIfPresent
                ? new PortableImportPlan
                {
                    Name = name,
                    Message = $"«{name}» از قبل هست و دست\u200cنخورده می\u200cماند.",
                    Changes = [new PortableImportChange(PortableChangeAction.Skip, label, "از قبل موجود است")],
                }
                : new PortableImportPlan
                {
                    Name = name,
                    Message = $"«{name}» به\u200cعنوان {KindLabel(kind)} تازه ساخته می\u200cشود.",
                    Changes = [new PortableImportChange(PortableChangeAction.Create, label, ElementCount(elements))],
                };
    }

    public async Task<Result<PortableImportOutcome>> ImportAsync(PortableEnvelope envelope, PortableImportOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);

        // Validation is repeated here because import can run without a prior inspection.
        if (!TryRead(envelope.Payload, out var kind, out var nodes))
        {
            return Result.Failure<PortableImportOutcome>(new Error("layout_part.import_invalid", "ساختار این فایل با یک هدر یا فوتر سازگار نیست."));
        }

        var name = ChooseName(envelope, options);
        // Wraps the imported nodes in a version 1 document envelope, e.g. nodes [] becomes
        // {"schemaVersion":1,"nodes":[]}.
        var documentJson = "{\"schemaVersion\":1,\"nodes\":" + nodes.GetRawText() + "}";
        var existing = await FindTargetAsync(name, kind, options, cancellationToken).ConfigureAwait(false);

        // Skipping writes nothing and reports the existing id, so the caller still gets a usable
        // reference.
        if (existing is { } target && options.Mode == PortableImportMode.SkipIfPresent)
        {
            return Result.Success(new PortableImportOutcome(target.ToString(), name, CreatedNew: false, ApproximateElementCount: 0));
        }

        if (existing is { } replaceTarget && options.Mode == PortableImportMode.Replace)
        {
            // Replacing saves only the document, so the existing part keeps its stored name and
            // kind.
            var replaced = await parts.SaveDocumentAsync(replaceTarget, documentJson, cancellationToken).ConfigureAwait(false);
            return replaced.IsFailure
                ? Result.Failure<PortableImportOutcome>(replaced.Error)
                : Result.Success(new PortableImportOutcome(replaceTarget.ToString(), name, CreatedNew: false, ApproximateElementCount: 1));
        }

        // Reached when no target was found or when the mode is CreateNew.
        var created = await parts.CreateAsync(new LayoutPartEditModel { Name = name, Kind = kind, DocumentJson = documentJson }, cancellationToken).ConfigureAwait(false);
        return created.IsFailure
            ? Result.Failure<PortableImportOutcome>(created.Error)
            : Result.Success(new PortableImportOutcome(created.Value.ToString(), name, CreatedNew: true, ApproximateElementCount: 1));
    }

    /// <summary>
    /// A stable id wins because it is unambiguous; after that a same-named part of the
    /// same kind, unless a new part is requested.
    /// </summary>
    private async Task<Guid?> FindTargetAsync(string name, SiteLayoutPartKind kind, PortableImportOptions options, CancellationToken cancellationToken)
    {
        // A TargetId that is not a valid GUID is ignored, and the name lookup runs as if none had
        // been given.
        if (!string.IsNullOrWhiteSpace(options.TargetId) && Guid.TryParse(options.TargetId, out var targetId))
        {
            return targetId;
        }

        // CreateNew skips the name lookup, so a part of the same name and kind can exist twice.
        return options.Mode == PortableImportMode.CreateNew
            ? null
            : await parts.FindByNameAsync(name, kind, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the payload; a missing or unknown kind is read as a header.
    /// </summary>
    private static bool TryRead(JsonElement payload, out SiteLayoutPartKind kind, out JsonElement nodes)
    {
        // Defaults are set first because out parameters must be assigned on the false path too.
        kind = SiteLayoutPartKind.Header;
        nodes = default;

        // The payload must be an object whose nodes property is an array; any other shape is
        // rejected.
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("nodes", out var found)
            || found.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        nodes = found;

        // Only the string "footer", in any letter case, selects Footer, so "FOOTER" gives a footer
        // and "banner" gives a header.
        if (payload.TryGetProperty("kind", out var kindValue)
            && kindValue.ValueKind == JsonValueKind.String
            && string.Equals(kindValue.GetString(), "footer", StringComparison.OrdinalIgnoreCase))
        {
            kind = SiteLayoutPartKind.Footer;
        }

        return true;
    }

    /// <summary>
    /// An operator-supplied name wins over the export's own; an empty name falls back to a
    /// default and an overlong one is cut to 200 characters.
    /// </summary>
    private static string ChooseName(PortableEnvelope envelope, PortableImportOptions options)
    {
        // Trimming happens before the length check, so a name of only spaces becomes the default
        // and surrounding spaces do not count toward the 200 limit.
        var requested = (string.IsNullOrWhiteSpace(options.Name) ? envelope.Name : options.Name).Trim();
        return requested.Length switch
        {
            0 => "هدر واردشده",
            > 200 => requested[..200],
            _ => requested,
        };
    }

    /// <summary>
    /// Inverse of TryRead's kind handling; every non-footer kind is exported as "header".
    /// </summary>
    private static string KindName(SiteLayoutPartKind kind) =>
        kind is SiteLayoutPartKind.Footer ? "footer" : "header";

    /// <summary>
    /// Persian display label for the kind, used in plan messages and change labels.
    /// </summary>
    private static string KindLabel(SiteLayoutPartKind kind) =>
        kind is SiteLayoutPartKind.Footer ? "فوتر" : "هدر";

    /// <summary>
    /// Renders the count with Persian digits followed by a Persian word for element, so 12 is shown
    /// in Persian numerals.
    /// </summary>
    private static string ElementCount(int count) =>
        $"{Framework.Core.Globalization.PersianDate.ToPersianDigits(count.ToString())} عنصر";
}
