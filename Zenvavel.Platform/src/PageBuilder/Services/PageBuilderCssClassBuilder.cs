/*
 * Turns a builder node into the space-separated class list for its markup. Build maps section,
 * container and column settings to fixed layout classes, then appends the per-element style class
 * and the effects class when present, and finally the node's own classes; BuildForWidget does the
 * same without the layout step. Join drops null, empty and whitespace entries, so missing settings
 * never leave stray spaces.
 */
using System.Text.Json;
using Zenvavel.Platform.Features.PageBuilder.Models;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>
/// Centralized design-tokenized class builder. No raw Tailwind and no inline styles —
/// every class maps to a theme token or a registered module class.
/// </summary>
internal static class PageBuilderCssClassBuilder
{
    public static string Build(PageBuilderNode node)
    {
        // Any other node type gets no layout classes. The order is layout, element, effects, then
        // custom, so a bare section with styles, effects and a "hero" class yields
        // "zenvavel-section py-4 pbx-el-<id> pbx-effects hero".
        string? structuralClasses = node.Type switch
        {
            "section" => Section(node.Settings),
            "container" => Container(node.Settings),
            "column" => Column(node.Settings),
            _ => string.Empty,
        };

        // The .pbx-el-<id> rule rides along with the builder's structural classes.
        if (PageBuilderStyles.HasStyles(node))
        {
            structuralClasses = Join(structuralClasses, "pbx-el-" + node.Id);
        }

        if (PageBuilderEffects.HasEffects(node))
        {
            structuralClasses = Join(structuralClasses, "pbx-effects");
        }

        return node.Classes is { Count: > 0 }
            ? Join(structuralClasses, string.Join(' ', node.Classes))
            : structuralClasses;
    }

    /// <summary>
    /// Class list for a widget's markup: the element and effects classes plus the node's own classes.
    /// </summary>
    public static string BuildForWidget(PageBuilderNode node)
    {
        // Widget boxes carry the element class.
        var structural = PageBuilderStyles.HasStyles(node) ? "pbx-el-" + node.Id : string.Empty;

        if (PageBuilderEffects.HasEffects(node))
        {
            structural = Join(structural, "pbx-effects");
        }

        return node.Classes is { Count: > 0 }
            ? Join(structural, string.Join(' ', node.Classes))
            : structural;
    }

    private static string Section(JsonElement settings)
    {
        // Unknown or missing spacing falls back to py-4, and values match exactly, so "LG" counts
        // as unknown; an unknown tone adds nothing.
        var spacing = GetString(settings, "spacing") switch
        {
            "none" => "py-0",
            "sm" => "py-3",
            "lg" => "py-5",
            "xl" => "zenvavel-section-xl",
            _ => "py-4",
        };

        var tone = GetString(settings, "tone") switch
        {
            "muted" => "zenvavel-section-muted",
            "primary" => "zenvavel-section-primary",
            "dark" => "zenvavel-section-dark",
            _ => string.Empty,
        };

        return Join("zenvavel-section", spacing, tone);
    }

    /// <summary>
    /// Only a JSON true makes the container fluid; a missing value or the string "true" keeps it
    /// boxed.
    /// </summary>
    private static string Container(JsonElement settings) =>
        GetBoolean(settings, "fluid")
            ? "zenvavel-container pbx-flex"
            : "zenvavel-container pbx-flex pbx-boxed";

    private static string Column(JsonElement settings)
    {
        var classes = new List<string> { "zenvavel-column" };

        // Width must map breakpoints to column counts, for example {"xs": 12, "md": 6}, which
        // gives "zenvavel-column col-12 col-md-6".
        if (!TryGetProperty(settings, "width", out var width) || width.ValueKind != JsonValueKind.Object)
        {
            classes.Add("col-12");
            return Join(classes);
        }

        AddColumnClass(classes, width, "xs", "col");
        AddColumnClass(classes, width, "sm", "col-sm");
        AddColumnClass(classes, width, "md", "col-md");
        AddColumnClass(classes, width, "lg", "col-lg");
        AddColumnClass(classes, width, "xl", "col-xl");
        AddColumnClass(classes, width, "xxl", "col-xxl");

        // Without a valid breakpoint width the column fills the row.
        if (classes.Count == 1)
        {
            classes.Add("col-12");
        }

        return Join(classes);
    }

    private static void AddColumnClass(List<string> classes, JsonElement width, string property, string prefix)
    {
        // Only whole numbers from 1 to 12 count, so 0, 13, 6.5 or "6" add nothing for that
        // breakpoint.
        if (width.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var columns)
            && columns >= 1
            && columns <= 12)
        {
            classes.Add($"{prefix}-{columns}");
        }
    }

    private static string? GetString(JsonElement settings, string property) =>
        TryGetProperty(settings, property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool GetBoolean(JsonElement settings, string property) =>
        TryGetProperty(settings, property, out var value) && value.ValueKind == JsonValueKind.True;

    private static bool TryGetProperty(JsonElement settings, string property, out JsonElement value)
    {
        // JsonElement.TryGetProperty throws on anything that is not an object, so the kind is
        // checked first; this also covers settings left as a default, undefined element.
        if (settings.ValueKind == JsonValueKind.Object && settings.TryGetProperty(property, out value))
        {
            return true;
        }

        value = default;
        return false;
    }

    private static string Join(params string[] classes) =>
        string.Join(' ', classes.Where(value => !string.IsNullOrWhiteSpace(value)));

    private static string Join(IEnumerable<string> classes) =>
        string.Join(' ', classes.Where(value => !string.IsNullOrWhiteSpace(value)));
}
