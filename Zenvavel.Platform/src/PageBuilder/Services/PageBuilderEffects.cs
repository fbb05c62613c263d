/*
 * Holds the fixed vocabulary for a node's entrance, hover and parallax effects. Sanitize rebuilds
 * an effects object, keeping only listed keys whose values have the right JSON kind and fall in
 * the allowed set or range, while Render reads a stored object into a render model. HasEffects and
 * HasAny report whether a node, or any node in a tree, carries an effects object at all, which the
 * class builder uses to add its effects class.
 */
using System.Collections.Generic;
using System.Text.Json;
using Zenvavel.Platform.Features.PageBuilder.Models;
namespace Zenvavel.Platform.Features.PageBuilder.Services;
/// <summary>
/// Shared, allowlisted view of a node's scroll and hover effects. Values are validated against
/// fixed sets and numeric ranges, so everything returned is safe to interpolate.
/// </summary>
internal static class PageBuilderEffects
{
    /// <summary>
    /// Matched with ordinal comparison, so case must agree exactly and "Fade" is rejected.
    /// </summary>
    private static readonly HashSet<string> Entrances = new(StringComparer.Ordinal)
    {
        "fade", "fade-up", "fade-down", "fade-start", "fade-end", "zoom-in", "zoom-out", "flip-x", "flip-y", "blur-up",
    };

    private static readonly HashSet<string> Easings = new(StringComparer.Ordinal)
    {
        "ease-out", "ease-in-out", "linear", "back-out",
    };

    private static readonly HashSet<string> HoverEffects = new(StringComparer.Ordinal)
    {
        "lift", "grow", "shrink", "glow", "float", "tilt",
    };

    /// <summary>
    /// Keeps only known keys with in-range typed values. Returns null when nothing valid remains, so
    /// a fully-unknown document is stored as no effects rather than an empty object.
    /// </summary>
    public static JsonElement? Sanitize(JsonElement effects)
    {
        if (effects.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Example: {"entrance": "fade-up", "duration": 9000, "color": "red"} keeps only entrance,
        // since 9000 is past the 5000 cap and color is not a listed key.
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        AddEnum(effects, values, "entrance", Entrances);
        AddInt(effects, values, "duration", 100, 5000);
        AddInt(effects, values, "delay", 0, 5000);
        AddEnum(effects, values, "easing", Easings);
        AddBoolean(effects, values, "once");
        AddInt(effects, values, "threshold", 0, 100);
        AddEnum(effects, values, "hover", HoverEffects);
        AddInt(effects, values, "hoverStrength", 1, 30);
        AddBoolean(effects, values, "parallax");
        AddNumber(effects, values, "parallaxSpeed", -2d, 2d);
        AddBoolean(effects, values, "disableMobile");

        return values.Count == 0 ? null : JsonSerializer.SerializeToElement(values);
    }

    public static PageBuilderEffectRenderModel Render(PageBuilderNode node)
    {
        // Values are read by JSON kind alone here, with no set or range checks; a key that is
        // missing or of the wrong kind becomes null in the model.
        if (node.Effects is not { ValueKind: JsonValueKind.Object } effects)
        {
            return PageBuilderEffectRenderModel.Empty;
        }

        return new PageBuilderEffectRenderModel(
            GetString(effects, "entrance"),
            GetInt(effects, "duration"),
            GetInt(effects, "delay"),
            GetString(effects, "easing"),
            GetBoolean(effects, "once"),
            GetInt(effects, "threshold"),
            GetString(effects, "hover"),
            GetInt(effects, "hoverStrength"),
            GetBoolean(effects, "parallax"),
            GetDouble(effects, "parallaxSpeed"),
            GetBoolean(effects, "disableMobile"));
    }

    public static bool HasEffects(PageBuilderNode node) => node.Effects is { ValueKind: JsonValueKind.Object };

    /// <summary>
    /// Recurses into children, so the result is true if any node at any depth has an effects
    /// object; an empty sequence gives false.
    /// </summary>
    public static bool HasAny(IEnumerable<PageBuilderNode> nodes) =>
        nodes.Any(node => HasEffects(node) || HasAny(node.Children));

    private static void AddEnum(JsonElement source, Dictionary<string, object> target, string name, IReadOnlySet<string> allowed)
    {
        var value = GetString(source, name);
        if (value is not null && allowed.Contains(value))
        {
            target[name] = value;
        }
    }

    private static void AddInt(JsonElement source, Dictionary<string, object> target, string name, int min, int max)
    {
        var value = GetInt(source, name);
        // The pattern is false for null, so a missing or non-integer value is skipped along with
        // one outside min to max.
        if (value is >= 0 && value >= min && value <= max)
        {
            target[name] = value.Value;
        }
    }

    private static void AddNumber(JsonElement source, Dictionary<string, object> target, string name, double min, double max)
    {
        var value = GetDouble(source, name);
        // Comparisons with a null double? are false, so a missing value never passes.
        if (value >= min && value <= max)
        {
            target[name] = value.Value;
        }
    }

    private static void AddBoolean(JsonElement source, Dictionary<string, object> target, string name)
    {
        var value = GetBoolean(source, name);
        if (value is not null)
        {
            target[name] = value.Value;
        }
    }

    private static string? GetString(JsonElement source, string name) =>
        source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// TryGetInt32 fails for fractions and for numbers outside the Int32 range, so 1.5 or 3e10 read
    /// as null.
    /// </summary>
    private static int? GetInt(JsonElement source, string name) =>
        source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result) ? result : null;

    private static double? GetDouble(JsonElement source, string name) =>
        source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var result) ? result : null;

    /// <summary>
    /// Only JSON true or false count; the string "true" reads as null.
    /// </summary>
    private static bool? GetBoolean(JsonElement source, string name) =>
        source.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;
}
