/*
 * Defines the page-builder document tree: a versioned root holding a list of nodes, where each
 * node carries JSON settings, optional styles, classes, effects, a widget name or block id, and
 * nested child nodes. A helper pulls raw JSON text out of a request element and treats undefined
 * or null as absent.
 */
namespace Zenvavel.Platform.Features.PageBuilder.Models;

internal static class BuilderDocumentPayload
{
    internal const string MissingMessage = "بدنهٔ درخواست، سند صفحه را ندارد.";

    /// <summary>
    /// Undefined is the default JsonElement value, so both an absent property and a literal JSON
    /// null yield false with an empty string.
    /// </summary>
    internal static bool TryGetRawText(System.Text.Json.JsonElement document, out string rawText)
    {
        if (document.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null)
        {
            rawText = string.Empty;
            return false;
        }

        rawText = document.GetRawText();
        return true;
    }
}

public sealed class PageBuilderDocument
{
    public int SchemaVersion { get; set; } = 1;

    public List<PageBuilderNode> Nodes { get; set; } = [];
}

public sealed class PageBuilderNode
{
    public required string Id { get; set; }

    public required string Type { get; set; }

    public System.Text.Json.JsonElement Settings { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("styles")]
    public System.Text.Json.JsonElement? Styles { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("classes")]
    public List<string>? Classes { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("effects")]
    public System.Text.Json.JsonElement? Effects { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("widget")]
    public string? WidgetName { get; set; }

    public Guid? BlockId { get; set; }

    public List<PageBuilderNode> Children { get; set; } = [];
}
