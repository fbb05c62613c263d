using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>
/// Converts persisted element styles into CSS. The stored form is data, never CSS text —
/// every property is looked up in a fixed catalogue, enum values map to hardcoded CSS, and
/// only lengths/colors/numbers that pass the value validators below are emitted.
/// </summary>
internal static partial class PageBuilderStyles
{
    /// <summary>
    /// Kind picks the validator in IsValid and the value formatting in AppendRule.
    /// </summary>
    private enum Kind { Length, Color, Number, Enum, MediaUrl, Angle, Preset, Font }

    private const string TypographyPreset = "typography";

    // Keys that don't map to a single declaration: gradient ends compose into one
    // `background-image:linear-gradient(...)` on the box, overlay into `background:`.
    // Their catalogue entries carry an "@" Css, so AppendRule collects them instead of
    // emitting them directly. A lone from/to draws nothing until both are set;
    // a lone overlayColor already colours (opacity just defaults to 0.5).
    private const string GradientFrom = "gradientFrom";
    private const string GradientTo = "gradientTo";
    private const string GradientAngle = "gradientAngle";
    private const string OverlayColor = "overlayColor";
    private const string OverlayOpacity = "overlayOpacity";

    /// <summary>
    /// FontTokens is checked first, so a registry entry named "heading", "body" or "inherit" is
    /// never used.
    /// </summary>
    private static string? FontStack(Framework.Core.Typography.IFontFamilyRegistry fonts, string value)
        => FontTokens.TryGetValue(value, out var token) ? token : fonts.Find(value)?.CssStack;

    public static JsonElement? Sanitize(JsonElement styles, Framework.Core.Typography.IFontFamilyRegistry fonts)
    {
        ArgumentNullException.ThrowIfNull(fonts);
        if (styles.ValueKind != JsonValueKind.Object) return null;
        var kept = new Dictionary<string, object>(StringComparer.Ordinal);
        // Only the three known device keys are read. Any other top-level key, apart from "states",
        // is dropped.
        foreach (var device in Devices)
            if (SanitizeDeviceGroup(styles, device, fonts) is { } group) kept[device] = group;

        // interaction states: `states.<state>.<device>` → same shape as the device groups,
        // validated by the identical prop catalogue. A side bag, kept apart from the
        // device groups so hover values never mix into the plain rules.
        if (styles.TryGetProperty("states", out var stateBag) && stateBag.ValueKind == JsonValueKind.Object)
        {
            var states = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.Ordinal);
            // Only hover, focus and active are read from the states bag; unknown state names are
            // dropped.
            foreach (var state in States.Keys)
            {
                if (!stateBag.TryGetProperty(state, out var bag) || bag.ValueKind != JsonValueKind.Object) continue;
                var devices = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
                foreach (var device in Devices)
                    if (SanitizeDeviceGroup(bag, device, fonts) is { } group) devices[device] = group;
                // A state with no surviving device group is left out, so an empty state object
                // never gets saved.
                if (devices.Count > 0) states[state] = devices;
            }
            if (states.Count > 0) kept["states"] = states;
        }

        // Null means there was nothing to keep, so callers can store no styles instead of an empty
        // object.
        return kept.Count == 0 ? null
            : JsonSerializer.SerializeToElement(kept, (JsonSerializerOptions?)null);
    }

    /// <summary>
    /// One device group = <c>{ cssProp: value }</c> through the shared catalogue. Null when
    /// nothing survives validation, so empty groups never round-trip into the JSON.
    /// </summary>
    private static Dictionary<string, string>? SanitizeDeviceGroup(
        JsonElement parent, string device, Framework.Core.Typography.IFontFamilyRegistry fonts)
    {
        // If the device key is missing or isn't an object, the group contributes nothing.
        if (!parent.TryGetProperty(device, out var group) || group.ValueKind != JsonValueKind.Object) return null;
        var kept = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in group.EnumerateObject())
        {
            if (!Props.TryGetValue(entry.Name, out var prop)) continue; // unknown property → dropped
            var raw = entry.Value.ValueKind switch
            {
                JsonValueKind.String => entry.Value.GetString(),
                JsonValueKind.Number => entry.Value.GetRawText(), // stray numbers where a string belongs
                _ => null
            };
            // The trimmed text is what gets stored, so the stored value is exactly the one that
            // was validated.
            if (raw is not null && IsValid(prop, raw.Trim(), fonts)) kept[entry.Name] = raw.Trim();
        }
        return kept.Count > 0 ? kept : null;
    }

    // --- CSS custom classes (the element's "Classes" field) ---
    // Names are kept to a strict alphabet so a hostile name can never carry CSS text.
    // Count is capped — a large page can't grow an unbounded class list.

    /// <summary>
    /// Drops names that aren't simple CSS identifiers, dedupes, caps the count, and returns
    /// null when nothing usable remains.
    /// </summary>
    public static List<string>? SanitizeClasses(IEnumerable<string>? classes)
    {
        if (classes is null) return null;
        var kept = new List<string>();
        foreach (var raw in classes)
        {
            var name = raw?.Trim();
            // Null, blank and non-identifier entries are skipped without counting toward the cap.
            if (string.IsNullOrEmpty(name) || !ClassNamePattern().IsMatch(name)) continue;
            // Duplicates are compared by ordinal, so "Card" and "card" are both kept.
            if (!kept.Contains(name, StringComparer.Ordinal)) kept.Add(name);
            // The cap is checked after adding, so at most 20 names are returned.
            if (kept.Count >= 20) break;
        }
        return kept.Count > 0 ? kept : null;
    }

    /// <summary>
    /// Validation only checks the shape of a value; the CSS that gets emitted is decided in
    /// AppendRule from the prop's Css and Kind.
    /// </summary>
    private static bool IsValid(StyleProp prop, string value, Framework.Core.Typography.IFontFamilyRegistry fonts) => prop.Kind switch
    {
        Kind.Length => value == "auto" || LengthPattern().IsMatch(value),
        Kind.Color => ColorPattern().IsMatch(value) || TokenPattern().IsMatch(value),
        Kind.Number => NumberPattern().IsMatch(value),
        Kind.Angle => AnglePattern().IsMatch(value),
        Kind.Preset => PresetKeyPattern().IsMatch(value),
        Kind.Enum => prop.Allowed is not null && Array.IndexOf(prop.Allowed, value) >= 0,
        Kind.Font => FontStack(fonts, value) is not null,
        Kind.MediaUrl => MediaUrlPattern().IsMatch(value),
        _ => false
    };

    /// <summary>
    /// <paramref name="breakpoints"/> is normally null, which falls back to
    /// <see cref="PageBuilderBreakpoints.Default"/>. Only its safe tablet/mobile widths
    /// reach the @media condition text.
    /// </summary>
    public static string BuildCss(IEnumerable<Models.PageBuilderNode> nodes,
        Framework.Core.Typography.IFontFamilyRegistry fonts,
        PageBuilderBreakpoints? breakpoints = null)
    {
        ArgumentNullException.ThrowIfNull(fonts);
        // When the caller passes no breakpoints, the media widths come from the Default set.
        var bp = breakpoints ?? PageBuilderBreakpoints.Default;
        var desktop = new StringBuilder();
        var tablet = new StringBuilder();
        var mobile = new StringBuilder();
        foreach (var node in Walk(nodes))
        {
            // Nodes without a styles object are skipped, but their children are still visited
            // because Walk has already flattened the tree.
            if (node.Styles is not { ValueKind: JsonValueKind.Object } styles) continue;
            // Within each device builder, a node's plain rules are written before its state rules,
            // so equal-specificity hover or focus values come later.
            AppendRule(desktop, node, styles, "desktop", fonts);
            AppendRule(tablet, node, styles, "tablet", fonts);
            AppendRule(mobile, node, styles, "mobile", fonts);
            // interaction states ride the SAME per-device pass with `:state` on the selector —
            // `.pbx-el-N:hover{...}` / `:focus-visible` / `:active`. desktop/tablet/mobile all
            // emit unconditionally, so a tablet hover is exactly as valid as a desktop one.
            if (styles.TryGetProperty("states", out var state) && state.ValueKind == JsonValueKind.Object)
                foreach (var (key, pseudo) in States)
                    if (state.TryGetProperty(key, out var bag) && bag.ValueKind == JsonValueKind.Object)
                    {
                        AppendRule(desktop, node, bag, "desktop", fonts, pseudo);
                        AppendRule(tablet, node, bag, "tablet", fonts, pseudo);
                        AppendRule(mobile, node, bag, "mobile", fonts, pseudo);
                    }
        }
        // Desktop rules are written unconditionally; the other devices only override them inside
        // @media blocks.
        var css = new StringBuilder(desktop.ToString());
        // Tablet comes before mobile, and both follow the desktop rules. When a narrow screen
        // matches both queries, mobile rules win at equal specificity because they come later.
        if (tablet.Length > 0) css.Append("@media(max-width:").Append(bp.SafeTablet).Append("px){").Append(tablet).Append('}');
        if (mobile.Length > 0) css.Append("@media(max-width:").Append(bp.SafeMobile).Append("px){").Append(mobile).Append('}');
        return css.ToString();
    }

    /// <summary>Cheap per-node check so the endpoint can skip the stylesheet for unstyled pages.</summary>
    public static bool HasStyles(Models.PageBuilderNode node)
        => node.Styles is { ValueKind: JsonValueKind.Object };

    /// <summary>
    /// Emits one device group of a node: box declarations on the element, typography
    /// declarations on the element and its text descendants, and an optional overlay layer.
    /// </summary>
    private static void AppendRule(StringBuilder target, Models.PageBuilderNode node, JsonElement styles,
        string device, Framework.Core.Typography.IFontFamilyRegistry fonts, string pseudo = "")
    {
        if (!styles.TryGetProperty(device, out var group) || group.ValueKind != JsonValueKind.Object) return;
        var box = new StringBuilder();
        var typography = new StringBuilder();
        var composed = new Dictionary<string, string>(StringComparer.Ordinal);
        var flexContainer = false;
        string? translateX = null;
        string? translateY = null;
        foreach (var entry in group.EnumerateObject())
        {
            // Only string values are read here. A numeric value that Sanitize stored as text is
            // read once it comes back as a JSON string.
            if (!Props.TryGetValue(entry.Name, out var prop) || entry.Value.ValueKind != JsonValueKind.String) continue;
            var value = entry.Value.GetString()!.Trim();
            // A repeated key in the JSON overwrites the earlier one here, so the last gradient,
            // overlay or preset value in the group is the one composed.
            if (!IsValid(prop, value, fonts)) continue;
            if (prop.Css.StartsWith('@'))
            {
                composed[entry.Name] = value;
                continue;
            }
            switch (prop.Css)
            {
                // Indexing the keyword maps cannot miss only because IsValid has already matched
                // the value against the Allowed list. Every Allowed value of these Enum props must
                // also be a key in its map, or this throws KeyNotFoundException mid-stylesheet.
                case "box-shadow": value = Shadows[value]; break;
                case "text-shadow": value = TextShadows[value]; break;
                case "filter": value = Filters[value]; break;
                case "backdrop-filter": value = BackdropFilters[value]; break;
                case "font-family": value = FontStack(fonts, value)!; break;
                // This adds display:grid to the box before the declarations. If flex props are
                // also set, display:flex is appended after the loop, and the later declaration
                // wins in the same rule.
                case "grid-template-columns": box.Append("display:grid;"); break;
            }
            // The media path already matched MediaUrlPattern, which has no quotes, parentheses or
            // spaces, so it is wrapped in url() unquoted. An Angle gets its unit here, so "45"
            // becomes "45deg".
            if (prop.Kind == Kind.MediaUrl) value = "url(" + value + ")";
            else if (prop.Kind == Kind.Angle) value += "deg";
            // Flex props only set a flag; display:flex is written once after the loop, however
            // many of these props appear.
            if (prop.Css is "flex-direction" or "justify-content" or "align-items" or "flex-wrap") flexContainer = true;
            // Both translate axes go into one declaration. For example, translateX "10px" alone
            // gives "translate:10px 0;", and Y "2rem" alone gives "translate:0 2rem;".
            if (prop.Css == "--pbx-translate-x") translateX = value;
            else if (prop.Css == "--pbx-translate-y") translateY = value;
            else (TypographyCss.Contains(prop.Css) ? typography : box).Append(prop.Css).Append(':').Append(value).Append(';');
        }
        // The translate declaration goes after the loop, so it follows every plain box declaration
        // in the rule.
        if (translateX is not null || translateY is not null)
            box.Append("translate:").Append(translateX ?? "0").Append(' ').Append(translateY ?? "0").Append(';');
        // The gradient is appended after the loop. If backgroundImage is also set, the gradient's
        // background-image comes later in the same rule and takes effect.
        BuildGradient(box, composed);
        BuildTypographyPreset(typography, composed);
        var overlay = BuildOverlay(composed);
        // A group where nothing passed validation returns before any selector is written, so no
        // empty rule is emitted. This runs before display:flex is added; that is fine because any
        // flex prop has already put its own declaration in box.
        if (box.Length == 0 && typography.Length == 0 && overlay is null) return;
        if (flexContainer) box.Append("display:flex;");

        // Box, typography and overlay rules share one selector shape: the .pbx-el-<id> class plus
        // the optional state pseudo.
        if (box.Length > 0)
            target.Append(".pbx-el-").Append(node.Id).Append(pseudo).Append('{').Append(box).Append('}');
        // The second selector reaches text tags inside the element, so theme rules on those tags
        // don't override the element's own typography.
        if (typography.Length > 0)
            target.Append(".pbx-el-").Append(node.Id).Append(pseudo)
                .Append(",.pbx-el-").Append(node.Id).Append(pseudo)
                .Append(" :is(h1,h2,h3,h4,h5,h6,p,a,span,li,blockquote)")
                .Append('{').Append(typography).Append('}');
        // The overlay is drawn on ::before at z-index 0, and direct children are lifted to z-index
        // 1. isolation:isolate keeps that stacking inside the element.
        if (overlay is not null)
            target.Append(".pbx-el-").Append(node.Id).Append(pseudo).Append("{position:relative;isolation:isolate;}")
                .Append(".pbx-el-").Append(node.Id).Append(pseudo)
                .Append("::before{content:\"\";position:absolute;inset:0;pointer-events:none;z-index:0;")
                .Append(overlay).Append('}')
                .Append(".pbx-el-").Append(node.Id).Append(pseudo).Append(" > *{position:relative;z-index:1;}");
    }

    /// <summary>Both gradient ends are required; the angle defaults to 180deg.</summary>
    private static void BuildGradient(StringBuilder box, Dictionary<string, string> composed)
    {
        if (!composed.TryGetValue(GradientFrom, out var from) || !composed.TryGetValue(GradientTo, out var to)) return;
        // If no angle is set, both ends give, for example,
        // "background-image:linear-gradient(180deg,#fff,#000);".
        var angle = composed.TryGetValue(GradientAngle, out var a) ? a : "180";
        box.Append("background-image:linear-gradient(").Append(angle).Append("deg,")
            .Append(from).Append(',').Append(to).Append(");");
    }

    /// <summary>Expands a typography preset key into its theme token references.</summary>
    private static void BuildTypographyPreset(StringBuilder typography, Dictionary<string, string> composed)
    {
        if (!composed.TryGetValue(TypographyPreset, out var key)) return;
        // The key has already matched PresetKeyPattern, so it can go straight into each var()
        // name. Each property falls back to inherit when the theme doesn't define that token.
        typography.Append("font-family:var(--pbx-font-").Append(key).Append(",inherit);")
            .Append("font-size:var(--pbx-fs-").Append(key).Append(",inherit);")
            .Append("font-weight:var(--pbx-fw-").Append(key).Append(",inherit);")
            .Append("line-height:var(--pbx-lh-").Append(key).Append(",inherit);")
            .Append("letter-spacing:var(--pbx-ls-").Append(key).Append(",inherit);")
            .Append("text-transform:var(--pbx-tt-").Append(key).Append(",inherit);");
    }

    /// <summary>Overlay layer declarations, or null when no overlay color is set.</summary>
    private static string? BuildOverlay(Dictionary<string, string> composed)
    {
        if (!composed.TryGetValue(OverlayColor, out var color)) return null;
        // With no opacity set, the overlay is a half-transparent layer, for example
        // "background:#000;opacity:0.5;".
        var opacity = composed.TryGetValue(OverlayOpacity, out var o) ? o : "0.5";
        return $"background:{color};opacity:{opacity};";
    }

    /// <summary>
    /// Depth-first pre-order: a parent's rules come before its children's rules.
    /// </summary>
    private static IEnumerable<Models.PageBuilderNode> Walk(IEnumerable<Models.PageBuilderNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in Walk(node.Children)) yield return child;
        }
    }

    // Device groups, checked before the prop catalogue, so an unknown group emits nothing.
    private static readonly string[] Devices = ["desktop", "tablet", "mobile"];

    // --- Interaction states ---
    // Key → the pseudo appended to the element class. `:focus-visible` not `:focus` so a
    // mouse click doesn't ring the element. A closed three-entry map for the same reason as
    // Filters: values are emitted raw into the stylesheet, so they must be code-owned
    // constants, never user text.
    private static readonly Dictionary<string, string> States = new(StringComparer.Ordinal)
    {
        ["hover"] = ":hover",
        ["focus"] = ":focus-visible",
        ["active"] = ":active",
    };

    // --- Style catalogue: the ONLY way a style value can reach CSS ---
    // Enums carry their allowed values in the Allowed list; effect keywords are further
    // mapped to hardcoded CSS by the keyword maps below.
    private static readonly Dictionary<string, StyleProp> Props = new(StringComparer.Ordinal)
    {
        // spacing & size — margin/padding split per side, no shorthand.
        ["marginTop"] = new("margin-top", Kind.Length),
        ["marginRight"] = new("margin-right", Kind.Length),
        ["marginBottom"] = new("margin-bottom", Kind.Length),
        ["marginLeft"] = new("margin-left", Kind.Length),
        // Logical siblings — `marginStart` maps to `margin-inline-start`, which the
        // browser resolves to LTR-left / RTL-right (and the inverse for `marginEnd`).
        ["marginStart"] = new("margin-inline-start", Kind.Length),
        ["marginEnd"] = new("margin-inline-end", Kind.Length),
        ["paddingTop"] = new("padding-top", Kind.Length),
        ["paddingRight"] = new("padding-right", Kind.Length),
        ["paddingBottom"] = new("padding-bottom", Kind.Length),
        ["paddingLeft"] = new("padding-left", Kind.Length),
        ["paddingStart"] = new("padding-inline-start", Kind.Length),
        ["paddingEnd"] = new("padding-inline-end", Kind.Length),
        ["width"] = new("width", Kind.Length),
        ["minWidth"] = new("min-width", Kind.Length),
        ["maxWidth"] = new("max-width", Kind.Length),
        ["height"] = new("height", Kind.Length),
        ["minHeight"] = new("min-height", Kind.Length),
        ["maxHeight"] = new("max-height", Kind.Length),
        ["aspectRatio"] = new("aspect-ratio", Kind.Enum, ["auto", "1", "4/3", "3/4", "3/2", "2/3", "16/9", "9/16", "21/9"]),
        ["display"] = new("display", Kind.Enum, ["block", "inline-block", "flex", "inline-flex", "grid", "inline-grid", "none", "contents"]),
        ["position"] = new("position", Kind.Enum, ["static", "relative", "absolute", "fixed", "sticky"]),
        ["top"] = new("top", Kind.Length),
        ["right"] = new("right", Kind.Length),
        ["bottom"] = new("bottom", Kind.Length),
        ["left"] = new("left", Kind.Length),
        // Logical inset props — `inset-inline-start/end` resolve to `left`/`right` in LTR
        // and the inverse in RTL.
        ["insetStart"] = new("inset-inline-start", Kind.Length),
        ["insetEnd"] = new("inset-inline-end", Kind.Length),
        ["overflow"] = new("overflow", Kind.Enum, ["visible", "hidden", "clip", "auto", "scroll"]),
        ["overflowX"] = new("overflow-x", Kind.Enum, ["visible", "hidden", "clip", "auto", "scroll"]),
        ["overflowY"] = new("overflow-y", Kind.Enum, ["visible", "hidden", "clip", "auto", "scroll"]),
        ["float"] = new("float", Kind.Enum, ["none", "inline-start", "inline-end"]),
        ["cursor"] = new("cursor", Kind.Enum, ["auto", "default", "pointer", "not-allowed", "grab", "zoom-in", "help"]),
        ["listStyle"] = new("list-style", Kind.Enum, ["none", "disc", "circle", "square", "decimal"]),

        // layout (applies to flex/grid containers)
        ["gap"] = new("gap", Kind.Length),
        ["columnGap"] = new("column-gap", Kind.Length),
        ["rowGap"] = new("row-gap", Kind.Length),
        // Any of the flex container props below also turns on `display:flex` in AppendRule.
        ["flexDirection"] = new("flex-direction", Kind.Enum, ["row", "column", "row-reverse", "column-reverse"]),
        ["justifyContent"] = new("justify-content", Kind.Enum, ["flex-start", "center", "flex-end", "space-between", "space-around", "space-evenly"]),
        ["alignItems"] = new("align-items", Kind.Enum, ["flex-start", "center", "flex-end", "stretch", "baseline"]),
        // Per-child counterpart to align-items on the parent.
        ["alignSelf"] = new("align-self", Kind.Enum, ["auto", "flex-start", "center", "flex-end", "stretch", "baseline"]),
        ["flexWrap"] = new("flex-wrap", Kind.Enum, ["nowrap", "wrap", "wrap-reverse"]),
        ["flexGrow"] = new("flex-grow", Kind.Number),
        ["flexShrink"] = new("flex-shrink", Kind.Number),
        ["flexBasis"] = new("flex-basis", Kind.Length),
        ["order"] = new("order", Kind.Number),
        // grid span & track sizing — grid columns also turn on `display:grid`.
        ["gridColumns"] = new("grid-template-columns", Kind.Enum, ["repeat(1,minmax(0,1fr))", "repeat(2,minmax(0,1fr))", "repeat(3,minmax(0,1fr))", "repeat(4,minmax(0,1fr))", "repeat(5,minmax(0,1fr))", "repeat(6,minmax(0,1fr))", "repeat(auto-fit,minmax(220px,1fr))", "repeat(auto-fit,minmax(320px,1fr))"]),
        ["gridSpan"] = new("grid-column", Kind.Enum, ["auto", "span 2", "span 3", "span 4", "span 5", "span 6", "1 / -1"]),

        // typography
        ["fontSize"] = new("font-size", Kind.Length),
        ["lineHeight"] = new("line-height", Kind.Length),
        ["letterSpacing"] = new("letter-spacing", Kind.Length),
        ["wordSpacing"] = new("word-spacing", Kind.Length),
        ["textAlign"] = new("text-align", Kind.Enum, ["start", "center", "end", "justify"]),
        ["fontWeight"] = new("font-weight", Kind.Enum, ["100", "200", "300", "400", "500", "600", "700", "800", "900", "normal", "bold"]),
        ["fontStyle"] = new("font-style", Kind.Enum, ["normal", "italic"]),
        ["textTransform"] = new("text-transform", Kind.Enum, ["none", "uppercase", "lowercase", "capitalize"]),
        ["textDecoration"] = new("text-decoration", Kind.Enum, ["none", "underline", "line-through", "overline"]),
        ["whiteSpace"] = new("white-space", Kind.Enum, ["normal", "nowrap", "pre-line", "pre-wrap"]),
        ["wordBreak"] = new("word-break", Kind.Enum, ["normal", "break-word", "keep-all"]),
        // Either a FontTokens key or a preset key from the font registry — emitted as its
        // stack, never as the stored text.
        ["fontFamily"] = new("font-family", Kind.Font),

        // Preset key for a site-wide typography token. The key is pinned to the
        // `[a-z][a-z0-9-]{0,31}` shape so it can be interpolated straight into
        // `var(--pbx-font-<key>,inherit)` etc. by BuildTypographyPreset; the "@" Css
        // keeps the marker itself out of the emitted declarations.
        ["typography"] = new("@typography", Kind.Preset),

        ["textShadow"] = new("text-shadow", Kind.Enum, ["none", "soft", "strong", "glow"]),

        // colors / opacity
        ["color"] = new("color", Kind.Color),
        ["backgroundColor"] = new("background-color", Kind.Color),
        ["borderColor"] = new("border-color", Kind.Color),
        ["accentColor"] = new("accent-color", Kind.Color),
        ["opacity"] = new("opacity", Kind.Number),
        // Stacking + blend — `mixBlendMode` takes a fixed set of browser keywords.
        ["zIndex"] = new("z-index", Kind.Number),
        ["mixBlendMode"] = new("mix-blend-mode", Kind.Enum, ["normal", "multiply", "screen", "overlay", "darken", "lighten", "luminosity"]),

        // border / shape — per-side widths so one side can be set without touching the others.
        ["borderWidth"] = new("border-width", Kind.Length),
        ["borderTopWidth"] = new("border-top-width", Kind.Length),
        ["borderRightWidth"] = new("border-right-width", Kind.Length),
        ["borderBottomWidth"] = new("border-bottom-width", Kind.Length),
        ["borderLeftWidth"] = new("border-left-width", Kind.Length),
        // Logical border widths — `border-inline-start-width` resolves to whichever side is
        // the start edge under the element's direction.
        ["borderStartWidth"] = new("border-inline-start-width", Kind.Length),
        ["borderEndWidth"] = new("border-inline-end-width", Kind.Length),
        ["borderStyle"] = new("border-style", Kind.Enum, ["none", "solid", "dashed", "dotted", "double"]),
        ["borderRadius"] = new("border-radius", Kind.Length),
        // Logical corner-radius props let LTR/RTL designers own which corners read as
        // "start" without re-keying physical props when the layout mirrors.
        ["borderRadiusTopStart"] = new("border-start-start-radius", Kind.Length),
        ["borderRadiusTopEnd"] = new("border-start-end-radius", Kind.Length),
        ["borderRadiusBottomStart"] = new("border-end-start-radius", Kind.Length),
        ["borderRadiusBottomEnd"] = new("border-end-end-radius", Kind.Length),

        // effects — keywords resolve to the hardcoded keyword maps below; unknown
        // keywords never survive Sanitize.
        ["boxShadow"] = new("box-shadow", Kind.Enum, ["none", "small", "medium", "large", "soft", "ring", "inset"]),
        ["filter"] = new("filter", Kind.Enum, ["none", "grayscale", "sepia", "blur", "brighten", "darken", "contrast", "saturate"]),
        ["backdropFilter"] = new("backdrop-filter", Kind.Enum, ["none", "blur", "blur-strong", "dim"]),
        ["rotate"] = new("rotate", Kind.Angle),
        // `scale` only (not the CSS `transform` shorthand) so scale, rotate and translate
        // don't stomp on each other.
        ["scale"] = new("scale", Kind.Number),
        // Separate X/Y, combined into one `translate:` declaration by AppendRule.
        ["translateX"] = new("--pbx-translate-x", Kind.Length),
        ["translateY"] = new("--pbx-translate-y", Kind.Length),
        ["transitionDuration"] = new("transition-duration", Kind.Enum, ["0ms", "150ms", "250ms", "400ms", "600ms", "900ms"]),

        // backgrounds
        ["backgroundImage"] = new("background-image", Kind.MediaUrl),
        ["backgroundSize"] = new("background-size", Kind.Enum, ["cover", "contain", "auto"]),
        ["backgroundPosition"] = new("background-position", Kind.Enum, ["center", "top", "bottom", "left", "right", "top left", "top right", "bottom left", "bottom right"]),
        ["backgroundRepeat"] = new("background-repeat", Kind.Enum, ["no-repeat", "repeat", "repeat-x", "repeat-y"]),
        ["backgroundAttachment"] = new("background-attachment", Kind.Enum, ["scroll", "fixed", "local"]),
        // Blend mode between the image and the background color beneath.
        ["backgroundBlendMode"] = new("background-blend-mode", Kind.Enum, ["normal", "multiply", "screen", "overlay", "darken", "lighten", "luminosity"]),

        // Composite "background" effect proxies — NOT real CSS properties. The leading
        // "@" makes AppendRule collect them for BuildGradient / BuildOverlay instead of
        // emitting them, and keeps the names disjoint from any real CSS property.
        ["gradientFrom"] = new("@gradient-from", Kind.Color),
        ["gradientTo"] = new("@gradient-to", Kind.Color),
        ["gradientAngle"] = new("@gradient-angle", Kind.Angle),
        ["overlayColor"] = new("@overlay-color", Kind.Color),
        ["overlayOpacity"] = new("@overlay-opacity", Kind.Number)
    };

    // --- Keyword → CSS maps for effect properties ---
    // Closed sets so shadow/blur/filter values can never carry free text into the
    // stylesheet; every keyword maps to a hardcoded declaration value. The keys
    // mirror the Kind.Enum catalogue above.
    private static readonly Dictionary<string, string> Shadows = new(StringComparer.Ordinal)
    {
        ["none"] = "none",
        ["small"] = "0 1px 4px rgba(0,0,0,.12)",
        ["medium"] = "0 4px 14px rgba(0,0,0,.16)",
        ["large"] = "0 10px 30px rgba(0,0,0,.22)",
        ["soft"] = "0 2px 6px rgba(16,24,40,.06),0 8px 20px rgba(16,24,40,.07)",
        ["ring"] = "0 0 0 1px rgba(16,24,40,.08),0 1px 2px rgba(16,24,40,.05)",
        ["inset"] = "inset 0 1px 3px rgba(0,0,0,.14)"
    };

    /// <summary>
    /// The keys must match the Allowed list of the textShadow catalogue entry.
    /// </summary>
    private static readonly Dictionary<string, string> TextShadows = new(StringComparer.Ordinal)
    {
        ["none"] = "none",
        ["soft"] = "0 1px 2px rgba(0,0,0,.18)",
        ["strong"] = "0 2px 8px rgba(0,0,0,.38)",
        ["glow"] = "0 0 12px rgba(255,255,255,.55)"
    };

    /// <summary>
    /// The keys must match the Allowed list of the filter catalogue entry.
    /// </summary>
    private static readonly Dictionary<string, string> Filters = new(StringComparer.Ordinal)
    {
        ["none"] = "none",
        ["grayscale"] = "grayscale(1)",
        ["sepia"] = "sepia(.7)",
        ["blur"] = "blur(4px)",
        ["brighten"] = "brightness(1.15)",
        ["darken"] = "brightness(.8)",
        ["contrast"] = "contrast(1.25)",
        ["saturate"] = "saturate(1.4)"
    };

    /// <summary>
    /// The keys must match the Allowed list of the backdropFilter catalogue entry.
    /// </summary>
    private static readonly Dictionary<string, string> BackdropFilters = new(StringComparer.Ordinal)
    {
        ["none"] = "none",
        ["blur"] = "blur(6px)",
        ["blur-strong"] = "blur(14px) saturate(1.2)",
        ["dim"] = "brightness(.7)"
    };

    // Font-family *tokens* — each keyword maps to a fixed var() reference the theme declares.
    // `inherit` covers "follow whatever parent set" for nested overrides. Any other value is
    // looked up in the font registry.
    private static readonly Dictionary<string, string> FontTokens = new(StringComparer.Ordinal)
    {
        ["inherit"] = "inherit",
        ["heading"] = "var(--pbx-font-heading,var(--pbx-font,\"Vazirmatn\",Tahoma,sans-serif))",
        ["body"] = "var(--pbx-font,\"Vazirmatn\",Tahoma,sans-serif)"
    };

    // --- Typography properties ---
    // Declarations for these go into a rule that targets the element AND its text
    // descendants (headings, paragraphs, links, ...), so theme rules on those tags
    // don't hide the element's own typography.
    private static readonly HashSet<string> TypographyCss = new(StringComparer.Ordinal)
    {
        "color", "font-size", "font-weight", "line-height", "font-family",
        "letter-spacing", "word-spacing", "text-align", "font-style",
        "text-transform", "text-decoration", "text-shadow", "white-space", "word-break"
    };

    // --- value validators (only safe values reach CSS) ---
    [GeneratedRegex(@"^-?\d{1,4}(\.\d{1,3})?(px|%|em|rem|vh|vw|ch)?$", options: RegexOptions.CultureInvariant)]
    private static partial Regex LengthPattern();

    /// <summary>
    /// Only the listed forms are accepted: hex, rgb/rgba with plain numbers, transparent and
    /// currentColor. The pattern has no letters outside those keywords.
    /// </summary>
    [GeneratedRegex(@"^(#[0-9a-fA-F]{3,8}|rgba?\(\s*[\d.]{1,5}\s*,\s*[\d.]{1,5}\s*,\s*[\d.]{1,5}\s*(,\s*[\d.]{1,4}\s*)?\)|transparent|currentColor)$", options: RegexOptions.CultureInvariant)]
    private static partial Regex ColorPattern();

    // Design-token bridge: a `var(--pbx-*)` reference is as CSS-safe as a literal color —
    // it can only resolve to a token the theme defines.
    [GeneratedRegex(@"^var\(--pbx-[a-z0-9-]{1,40}\)$", options: RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();

    /// <summary>
    /// This allows up to five integer digits and three decimals, signed, so the range is -99999.999
    /// to 99999.999, with no unit.
    /// </summary>
    [GeneratedRegex(@"^-?\d{1,5}(\.\d{1,3})?$", options: RegexOptions.CultureInvariant)]
    private static partial Regex NumberPattern();

    // Plain degrees ("45"); "deg" is appended when emitted.
    [GeneratedRegex(@"^-?\d{1,3}(\.\d{1,2})?$", options: RegexOptions.CultureInvariant)]
    private static partial Regex AnglePattern();

    // Only site media paths: a 36-char guid folder plus a filename. A closed pattern, so it
    // can never become a protocol-relative or third-party URL.
    [GeneratedRegex(@"^/media/[0-9a-fA-F-]{36}/[A-Za-z0-9._-]{1,200}$", options: RegexOptions.CultureInvariant)]
    private static partial Regex MediaUrlPattern();

    /// <summary>
    /// Must start with a letter, at most 64 characters, with no dots, spaces or braces, so a name
    /// can't close a selector.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_-]{0,63}$", options: RegexOptions.CultureInvariant)]
    private static partial Regex ClassNamePattern();

    // Starts with a lowercase letter, then letters/digits/hyphens, 1–32 chars total.
    // Interpolated directly into the stylesheet as `var(--pbx-font-<key>,inherit)` etc. —
    // anything richer than that would be a CSS-injection vector.
    [GeneratedRegex(@"^[a-z][a-z0-9-]{0,31}$", options: RegexOptions.CultureInvariant)]
    private static partial Regex PresetKeyPattern();

    /// <summary>
    /// Allowed is only read for Kind.Enum. An Enum with a null list rejects every value.
    /// </summary>
    private sealed record StyleProp(string Css, Kind Kind, string[]? Allowed = null);
}
