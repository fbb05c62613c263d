/*
 * Checks an incoming page-builder JSON document against size, schema-version, node-count, depth,
 * id and shape rules, while normalizing each node in place. ParseAndNormalizeAsync deserializes
 * the text and hands every top-level node to ValidateNodeAsync. ValidateNodeAsync recurses into
 * children, sharing one id set and one node counter across the whole tree. Widget settings are
 * rewritten through the settings codec. The first failure stops the walk and is returned as the
 * result's error.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Typography;
using Zenvavel.Framework.Web.Widgets;
using Zenvavel.Platform.Features.PageBuilder.Models;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>
/// معتبرسازی و نرمال‌سازی ساختار سند صفحه.
/// </summary>
public sealed partial class PageDocumentValidator(WidgetSettingsCodec settingsCodec, IFontFamilyRegistry fonts)
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// The limit is counted in UTF-8 bytes, which is 1,048,576. For example, 600,000 Persian
    /// letters at two bytes each give 1,200,000 bytes and are rejected, even though the string has
    /// fewer characters than the limit.
    /// </summary>
    public const int MaxDocumentBytes = 1024 * 1024;
    private const int MaxNodes = 500;
    private const int MaxDepth = 20;
    /// <summary>
    /// Clone makes the element independent of the JsonDocument that parsed it, so one static
    /// instance can serve as the default for nodes with no settings.
    /// </summary>
    private static readonly JsonElement EmptyObject = JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// On success, the returned document is the same instance whose nodes were sanitized and
    /// normalized. On failure, some nodes may already have been modified.
    /// </summary>
    public async Task<Result<PageBuilderDocument>> ParseAndNormalizeAsync(string json, bool enforcePermissions, bool allowBlockReferences = true, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(json) || JsonSize(json) > MaxDocumentBytes)
            return Failure("حجم سند صفحه معتبر نیست یا از یک مگابایت بیشتر است.");
        PageBuilderDocument? document;
        try
        {
            document = JsonSerializer.Deserialize(json, PageBuilderJsonContext.Default.PageBuilderDocument);
        }
        catch (JsonException)
        {
            return Failure("ساختار JSON سند صفحه معتبر نیست.");
        }
        if (document is null || document.SchemaVersion != CurrentSchemaVersion)
            return Failure($"نسخهٔ سند باید {CurrentSchemaVersion} باشد.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var count = 0;
        foreach (var node in document.Nodes)
        {
            // The lambda pre-increments a single counter captured here, so every node in the tree,
            // at any depth, draws from the same budget of 500.
            var result = await ValidateNodeAsync(node, 1, ids, enforcePermissions, allowBlockReferences, () => ++count, cancellationToken).ConfigureAwait(false);
            if (result.IsFailure) return Result.Failure<PageBuilderDocument>(result.Error);
        }
        return Result.Success(document);
    }

    private async Task<Result> ValidateNodeAsync(PageBuilderNode node, int depth, HashSet<string> ids, bool enforcePermissions, bool allowBlockReferences, Func<int> incrementCount, CancellationToken cancellationToken)
    {
        // Top-level nodes enter at depth 1, so a node at depth 21 fails. The counter is bumped
        // before any other check, so the 501st node visited fails.
        if (depth > MaxDepth || incrementCount() > MaxNodes)
            return Result.Failure(new Error("page_builder.document_limits", "سند صفحه بیش از اندازه پیچیده است."));
        if (node.Settings.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            node.Settings = EmptyObject;
        // Styles, classes and effects are sanitized before the id check, so a node is modified
        // even if it is rejected just after.
        node.Styles = node.Styles is { } styles ? PageBuilderStyles.Sanitize(styles, fonts) : null;
        node.Classes = PageBuilderStyles.SanitizeClasses(node.Classes);
        node.Effects = node.Effects is { } effects ? PageBuilderEffects.Sanitize(effects) : null;
        // ids.Add both records the id and detects a duplicate anywhere earlier in the tree.
        if (string.IsNullOrWhiteSpace(node.Id) || !NodeIdPattern().IsMatch(node.Id) || !ids.Add(node.Id))
            return Result.Failure(new Error("page_builder.node_id", "شناسهٔ nodeها باید یکتا و معتبر باشد."));
        if (!PageBuilderNodeTypes.All.Contains(node.Type))
            return Result.Failure(new Error("page_builder.node_type", $"نوع node «{node.Type}» پشتیبانی نمی‌شود."));
        if (node.Type == "widget")
        {
            // Widgets must be leaves that name their widget; the codec's normalized settings then
            // replace the submitted ones.
            if (string.IsNullOrWhiteSpace(node.WidgetName) || node.Children.Count != 0)
                return Result.Failure(new Error("page_builder.widget_shape", "ساختار node ویجت معتبر نیست."));
            var normalized = await settingsCodec.NormalizeAsync(node.WidgetName, node.Settings, enforcePermissions, cancellationToken).ConfigureAwait(false);
            if (normalized.IsFailure)
                return Result.Failure(normalized.Error);
            node.Settings = normalized.Value;
        }
        else if (node.Type == "blockRef")
        {
            // allowBlockReferences is passed unchanged to every descendant, so when it is false a
            // blockRef is rejected at any depth.
            if (!allowBlockReferences)
                return Result.Failure(new Error("page_builder.block_nested", "بلوک نمی‌تواند شامل بلوک دیگری باشد."));
            if (node.BlockId is null || node.Children.Count != 0)
                return Result.Failure(new Error("page_builder.block_shape", "ساختار ارجاع بلوک معتبر نیست."));
        }
        foreach (var child in node.Children)
        {
            var result = await ValidateNodeAsync(child, depth + 1, ids, enforcePermissions, allowBlockReferences, incrementCount, cancellationToken).ConfigureAwait(false);
            if (result.IsFailure) return result;
        }
        return Result.Success();
    }

    private static int JsonSize(string json) => Encoding.UTF8.GetByteCount(json);
    private static Result<PageBuilderDocument> Failure(string message) => Result.Failure<PageBuilderDocument>(new Error("page_builder.document_invalid", message));
    /// <summary>
    /// Ids are 1 to 64 ASCII letters, digits, underscores or hyphens: "hero_1" matches, "hero 1"
    /// does not.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant)]
    private static partial Regex NodeIdPattern();
}
