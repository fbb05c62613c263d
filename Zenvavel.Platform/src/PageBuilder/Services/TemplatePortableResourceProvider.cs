/*
 * Connects page-builder templates to the portable export and import mechanism. The provider
 * describes the "page-template" kind and its limits, and the handler reports the same kind string
 * and works through TemplateService. Export wraps a template's stored node JSON under a "nodes"
 * property, inspect previews an import without writing anything, and import saves the nodes as a
 * new template. Inspect and import both read the payload through TryReadNodes and name it through
 * ChooseName, so the preview shows the name and node count that import uses.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Portability;
using System.Text.Json;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>
/// Registers page-builder templates as a portable resource kind so they can be
/// exported to and imported from exchange files.
/// </summary>
internal sealed class TemplatePortableResourceProvider : IPortableResourceProvider
{
    public IEnumerable<PortableResourceDescriptor> GetResources() => new[]
    {
        new PortableResourceDescriptor
        {
            Kind = "page-template",
            DisplayName = "قالب صفحه‌ساز",
            FileStem = "template",
            SchemaVersion = 1,
            RequiredPermission = "admin.page_builder.manage",
            MaxBytes = 1024 * 1024,
        },
    };
}

/// <summary>
/// Exports, inspects and imports page-builder templates. Imports always create
/// a fresh reusable template, never a page.
/// </summary>
internal sealed class TemplatePortableHandler : IPortableResourceHandler
{
    private TemplateService templates;
    /// <summary>
    /// Kind string under which every imported template is saved.
    /// </summary>
    private const string TemplateKind = "section";

    public TemplatePortableHandler(TemplateService templates)
    {
        this.templates = templates;
    }

    public string Kind => "page-template";

    public async Task<PortableExport?> ExportAsync(string id, CancellationToken cancellationToken = default)
    {
        // A non-GUID id or a template without nodes yields null rather than an error.
        if (!Guid.TryParse(id, out Guid templateId)) return null;
        var nodes = await templates.GetNodesJsonAsync(templateId, cancellationToken).ConfigureAwait(false);
        if (nodes is null) return null;
        var name = await templates.GetNameAsync(templateId, cancellationToken).ConfigureAwait(false)
            ?? "قالب";
        // Clone is needed because the document is disposed when this method returns, and elements
        // taken from it are unusable after that.
        using var doc = JsonDocument.Parse("{\"nodes\":" + nodes + "}");
        return new PortableExport(name, doc.RootElement.Clone());
    }

    public Task<PortableImportPlan> InspectAsync(PortableEnvelope envelope, PortableImportOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);

        if (!TryReadNodes(envelope.Payload, out var nodes))
            return Task.FromResult(PortableImportPlan.Refused("ساختار این فایل با یک قالب صفحه‌ساز سازگار نیست."));

        var name = ChooseName(envelope, options);
        // TryReadNodes succeeds only for arrays, so this is the number of top-level nodes, shown
        // in Persian digits.
        var count = nodes.ValueKind == JsonValueKind.Array ? nodes.GetArrayLength() : 1;
        return Task.FromResult(new PortableImportPlan
        {
            Name = name,
            Message = "قالب تازه‌ای با نام «" + name + "» به کتابخانه اضافه می‌شود.",
            Changes = new[] { new PortableImportChange(PortableChangeAction.Create, name, PersianDate.ToPersianDigits(count.ToString()) + " عنصر") },
        });
    }

    public async Task<Result<PortableImportOutcome>> ImportAsync(PortableEnvelope envelope, PortableImportOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);

        if (!TryReadNodes(envelope.Payload, out var nodes))
            return Result.Failure<PortableImportOutcome>(new Error(
                "template.import_invalid", "ساختار این فایل با یک قالب صفحه‌ساز سازگار نیست."));

        var name = ChooseName(envelope, options);
        // Only the nodes array is re-wrapped with schemaVersion 1, so other payload properties are
        // not saved.
        var json = "{\"schemaVersion\":1,\"nodes\":" + nodes.GetRawText() + "}";
        var saved = await templates.SaveAsync(name, TemplateKind, json, cancellationToken).ConfigureAwait(false);
        if (saved.IsFailure) return Result.Failure<PortableImportOutcome>(saved.Error);
        // The id returned by SaveAsync becomes the outcome's identifier.
        return Result.Success(new PortableImportOutcome(saved.Value.ToString(), name, true, 1));
    }

    /// <summary>
    /// Old page-builder exports carried their own zenvavel marker and nodes at
    /// the top level. They stay readable so stored files keep working.
    /// </summary>
    public PortableExport? TryReadLegacy(JsonElement document)
    {
        // A legacy document is accepted if it carries the template marker (compared
        // case-insensitively) or, failing that, has any nodes property. The whole document is
        // returned as the payload.
        if (document.ValueKind != JsonValueKind.Object) return null;
        bool marked = document.TryGetProperty("zenvavel", out var kind)
            && kind.ValueKind == JsonValueKind.String
            && string.Equals(kind.GetString(), "template", StringComparison.OrdinalIgnoreCase);
        if (!marked && !document.TryGetProperty("nodes", out _)) return null;
        var name = document.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String
            ? nm.GetString() : null;
        return new PortableExport(string.IsNullOrWhiteSpace(name) ? "قالب واردشده" : name!, document);
    }

    /// <summary>
    /// Accepts an object whose nodes property is an array, or a bare array. {"nodes":[…]} and […]
    /// pass, while {"nodes":{}} and a string fail.
    /// </summary>
    private static bool TryReadNodes(JsonElement payload, out JsonElement nodes)
    {
        if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("nodes", out nodes))
            return nodes.ValueKind == JsonValueKind.Array;
        nodes = payload;
        return payload.ValueKind == JsonValueKind.Array;
    }

    private static string ChooseName(PortableEnvelope envelope, PortableImportOptions options)
    {
        // An explicit option name wins unless it is blank. The result is trimmed and cut to 200
        // characters, and an empty result falls back to a default name.
        var raw = string.IsNullOrWhiteSpace(options.Name) ? envelope.Name : options.Name;
        var trimmed = raw.Trim().Length > 200 ? raw.Trim()[..200] : raw.Trim();
        return trimmed.Length == 0 ? "قالب واردشده" : trimmed;
    }
}
