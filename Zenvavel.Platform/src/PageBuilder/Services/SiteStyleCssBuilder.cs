/*
 * Turns SiteStyleSettings into one stylesheet string. BuildTokens writes a :root block of --pbx-*
 * custom properties: validated colours with hard-coded fallbacks, clamped sizes, font stacks and
 * per-preset typography tokens. It then adds one @media block each for tablet and mobile preset
 * sizes, and finally prepends the registry's @font-face CSS for the fonts the settings reference.
 * Build starts from that output, appends element rules that read those variables, and ends with
 * the site's custom CSS. Numbers are clamped and free-text values are matched against a regex
 * before they reach the CSS.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zenvavel.Framework.Core.Typography;
using Zenvavel.Platform.Features.PageBuilder.Settings;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>
/// Builds the site-wide stylesheet: CSS custom properties for colours, fonts and
/// typography presets (with tablet/mobile size overrides), followed by the base
/// element rules and the site's own custom CSS.
/// </summary>
internal static partial class SiteStyleCssBuilder
{
    /// <summary>
    /// Passed as the fallback argument to the registry's Stack lookup for the body and heading
    /// fonts; per-preset families do not use it.
    /// </summary>
    private const string FallbackStack = "\"Vazirmatn\",Tahoma,sans-serif";

    public static string BuildTokens(SiteStyleSettings s, IFontFamilyRegistry fonts)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(fonts);
        int radius = Math.Clamp(s.RadiusPx, 0, 40);
        StringBuilder b = new StringBuilder()
            .Append(":root{")
            .Append("--pbx-primary:").Append(Color(s.PrimaryColor, "#0e7c86")).Append(';')
            .Append("--pbx-secondary:").Append(Color(s.SecondaryColor, "#0e1b33")).Append(';')
            .Append("--pbx-accent:").Append(Color(s.AccentColor, "#d08a3a")).Append(';')
            .Append("--pbx-text:").Append(Color(s.TextColor, "#15203a")).Append(';')
            .Append("--pbx-text-muted:").Append(Color(s.MutedTextColor, "#4c5670")).Append(';')
            .Append("--pbx-heading:").Append(Color(s.HeadingColor, "#0e1b33")).Append(';')
            .Append("--pbx-link:").Append(Color(s.LinkColor, "#0e7c86")).Append(';')
            .Append("--pbx-background:").Append(Color(s.BodyBackground, "#ffffff")).Append(';')
            .Append("--pbx-surface:").Append(Color(s.SurfaceColor, "#f6f7f9")).Append(';')
            .Append("--pbx-surface-warm:").Append(Color(s.SurfaceWarmColor, "#faf6f0")).Append(';')
            .Append("--pbx-dark:").Append(Color(s.DarkColor, "#0e1b33")).Append(';')
            .Append("--pbx-on-dark:").Append(Color(s.OnDarkColor, "#f2f5fa")).Append(';')
            .Append("--pbx-border:").Append(Color(s.BorderColor, "#e3e6ed")).Append(';')
            .Append("--pbx-on-primary:").Append(Color(s.OnPrimaryColor, "#ffffff")).Append(';')
            .Append("--pbx-bg:var(--pbx-background);");
        // Each custom colour is skipped on its own when its key is not a lowercase slug or its
        // value is not #rrggbb; a key "brand" with value "#112233" becomes
        // --pbx-color-brand:#112233.
        foreach (GlobalColor color in s.CustomColors ?? [])
            if (KeyPattern().IsMatch(color.Key ?? string.Empty) && ColorPattern().IsMatch(color.Value ?? string.Empty))
                b.Append("--pbx-color-").Append(color.Key).Append(':').Append(color.Value).Append(';');
        // Number formats the line height with the invariant culture, so a culture that uses comma
        // decimals cannot produce 1,6 instead of 1.6.
        b.Append("--pbx-font:").Append(Font(fonts, s.BodyFont)).Append(';')
            .Append("--pbx-font-heading:").Append(Font(fonts, s.HeadingFont)).Append(';')
            .Append("--pbx-font-size:").Append(Math.Clamp(s.BaseFontSizePx, 10, 28)).Append("px;")
            .Append("--pbx-line-height:").Append(Number(Math.Clamp(s.BaseLineHeight, 1.2, 2.4))).Append(';')
            .Append("--pbx-radius-sm:").Append(Math.Max(0, radius - 4)).Append("px;")
            .Append("--pbx-radius:").Append(radius).Append("px;")
            .Append("--pbx-radius-lg:").Append(radius + 6).Append("px;")
            .Append("--pbx-container:").Append(Math.Clamp(s.ContainerWidthPx, 760, 1920)).Append("px;")
            .Append("--pbx-gap:").Append(Math.Clamp(s.ContainerGapPx, 0, 120)).Append("px;");
        // The desktop pass also writes family, weight, line height, letter spacing and transform
        // tokens; the tablet and mobile passes only override sizes.
        AppendTypographyTokens(b, s, fonts, Device.Desktop);
        // Closes :root before the @media blocks, which have to sit outside it.
        b.Append('}');
        // Tablet is written before mobile. Below the mobile breakpoint both max-width queries
        // match, and the later mobile values win.
        AppendResponsiveTypography(b, s, fonts, Device.Tablet, s.TabletBreakpointPx);
        AppendResponsiveTypography(b, s, fonts, Device.Mobile, s.MobileBreakpointPx);
        // The font faces are inserted at position 0 after the rest is built, so they come before
        // :root. UsedFonts reads presets through the same Presets filter that decides which tokens
        // exist.
        return b.Insert(0, fonts.BuildFaceCss(UsedFonts(s))).ToString();
    }

    /// <summary>
    /// Calls BuildTokens itself, so one call returns the whole sheet.
    /// </summary>
    public static string Build(SiteStyleSettings s, IFontFamilyRegistry fonts)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(fonts);
        // A null theme is replaced by a new ThemeStyleSettings instance, and its default property
        // values then drive the output.
        ThemeStyleSettings t = s.ThemeStyle ?? new ThemeStyleSettings();
        StringBuilder b = new StringBuilder(BuildTokens(s, fonts))
            .Append("body{background:var(--pbx-background);color:var(--pbx-text);")
            .Append("font-size:var(--pbx-font-size);line-height:var(--pbx-line-height);")
            .Append(Preset(s, t.BodyTypography)).Append('}');
        // Preset returns an empty string for a malformed or unknown key, which leaves the heading
        // rule with only colour and family.
        string headingPresetCss = Preset(s, t.HeadingTypography);
        b.Append("h1,h2,h3,h4,h5,h6,.zenvavel-heading-text{color:var(--pbx-heading);")
            .Append("font-family:var(--pbx-font-heading);")
            .Append(headingPresetCss)
            .Append('}');
        // The per-tag rules come after the shared heading rule with equal specificity, so their
        // font-size overrides a heading preset's size.
        AppendHeadingScale(b, "h1", t.H1Scale);
        AppendHeadingScale(b, "h2", t.H2Scale);
        AppendHeadingScale(b, "h3", t.H3Scale);
        AppendHeadingScale(b, "h4", t.H4Scale);
        AppendHeadingScale(b, "h5", t.H5Scale);
        AppendHeadingScale(b, "h6", t.H6Scale);
        b.Append("a{color:").Append(Color(t.LinkColor, "#0e7c86")).Append(';')
            .Append("text-decoration:").Append(t.LinkDecoration == "underline" ? "underline" : "none").Append(";}")
            .Append("a:hover{color:").Append(Color(t.LinkHoverColor, "#0a616a")).Append(";}")
            .Append(".zenvavel-btn,.btn{border-radius:").Append(Math.Clamp(t.ButtonRadiusPx, 0, 40)).Append("px;")
            .Append(Preset(s, t.ButtonTypography)).Append('}')
            .Append(".zenvavel-btn-md{padding:").Append(Math.Clamp(t.ButtonPaddingYPx, 0, 40))
            .Append("px ").Append(Math.Clamp(t.ButtonPaddingXPx, 0, 80)).Append("px;}")
            .Append(".zenvavel-card-media,.zenvavel-figure-media,.zenvavel-image-box-media img{")
            .Append("border-radius:").Append(Math.Clamp(t.ImageRadiusPx, 0, 40)).Append("px;}")
            .Append(".zenvavel-page input,.zenvavel-page select,.zenvavel-page textarea,")
            .Append(".zenvavel-builder-page input,.zenvavel-builder-page select,.zenvavel-builder-page textarea{")
            .Append("border-radius:").Append(Math.Clamp(t.FieldRadiusPx, 0, 40)).Append("px;")
            .Append("border-color:").Append(Color(t.FieldBorderColor, "#cfd5e0")).Append(";}")
            .Append(".btn-primary{background-color:var(--pbx-primary);border-color:var(--pbx-primary);}")
            .Append(".zenvavel-builder-page .container{max-width:var(--pbx-container);}")
            .Append(".pbx-flex{display:flex;flex-direction:column;gap:var(--pbx-gap);}")
            .Append(".pbx-boxed{width:100%;max-width:var(--pbx-container);margin-inline:auto;padding-inline:12px;}")
            .Append(s.SiteCustomCss ?? string.Empty);
        return b.ToString();
    }

    private enum Device { Desktop, Tablet, Mobile }

    /// <summary>
    /// Writes one device's tokens into css. On desktop each preset gets its valid family, weight,
    /// line height, letter spacing and transform; on every device it gets the size chosen for that
    /// device. A null value or one that fails its pattern is left out, so Preset's var() falls back
    /// to inherit.
    /// </summary>
    private static void AppendTypographyTokens(StringBuilder css, SiteStyleSettings s,
        IFontFamilyRegistry fonts, Device device)
    {
        foreach (GlobalTypography preset in Presets(s))
        {
            string key = preset.Key;
            if (device == Device.Desktop)
            {
                // The family must be known to the registry; an unknown name writes no token.
                if (preset.Family is not null and not "inherit"
                    && fonts.Find(preset.Family) is { } family)
                    css.Append("--pbx-font-").Append(key).Append(':')
                        .Append(family.CssStack).Append(';');
                if (preset.Weight is not null && WeightPattern().IsMatch(preset.Weight))
                    css.Append("--pbx-fw-").Append(key).Append(':').Append(preset.Weight).Append(';');
                if (preset.LineHeight is { } lh)
                    css.Append("--pbx-lh-").Append(key).Append(':')
                        .Append(Number(Math.Clamp(lh, 0.8, 3.5))).Append(';');
                if (preset.LetterSpacingPx is { } ls)
                    css.Append("--pbx-ls-").Append(key).Append(':')
                        .Append(Number(Math.Clamp(ls, -5, 20))).Append("px;");
                if (preset.Transform is not null && EnumPattern().IsMatch(preset.Transform))
                    css.Append("--pbx-tt-").Append(key).Append(':').Append(preset.Transform).Append(';');
            }
            // A null tablet or mobile size writes nothing, so the desktop size keeps applying at
            // that width.
            int? size = device switch
            {
                Device.Tablet => preset.TabletSizePx,
                Device.Mobile => preset.MobileSizePx,
                _ => preset.SizePx,
            };
            // Sizes are clamped to 8–160px, so 200 becomes 160px.
            if (size is { } px)
                css.Append("--pbx-fs-").Append(key).Append(':')
                    .Append(Math.Clamp(px, 8, 160)).Append("px;");
        }
    }

    private static void AppendResponsiveTypography(StringBuilder css, SiteStyleSettings s,
        IFontFamilyRegistry fonts, Device device, int breakpoint)
    {
        StringBuilder values = new StringBuilder();
        AppendTypographyTokens(values, s, fonts, device);
        if (values.Length == 0) return;
        // Breakpoints are clamped per device: tablet 600–1600px, mobile 320–900px. A mobile
        // breakpoint of 1000 becomes 900.
        int px = device == Device.Tablet ? Math.Clamp(breakpoint, 600, 1600) : Math.Clamp(breakpoint, 320, 900);
        css.Append("@media(max-width:").Append(px).Append("px){:root{").Append(values).Append("}}");
    }

    /// <summary>
    /// Maps a preset key to six declarations that read its tokens, each with inherit as the var()
    /// fallback. The key must be a slug that names an existing preset, otherwise nothing is
    /// emitted.
    /// </summary>
    private static string Preset(SiteStyleSettings s, string key)
    {
        return string.IsNullOrWhiteSpace(key) || !KeyPattern().IsMatch(key) || !HasPreset(s, key)
            ? string.Empty
            : $"font-family:var(--pbx-font-{key},inherit);" +
              $"font-size:var(--pbx-fs-{key},inherit);" +
              $"font-weight:var(--pbx-fw-{key},inherit);" +
              $"line-height:var(--pbx-lh-{key},inherit);" +
              $"letter-spacing:var(--pbx-ls-{key},inherit);" +
              $"text-transform:var(--pbx-tt-{key},inherit);";
    }

    /// <summary>
    /// Sizes a heading as a multiple of the base font size: a scale of 2.5 gives
    /// calc(var(--pbx-font-size) * 2.5), and values outside 0.6–4 are clamped.
    /// </summary>
    private static void AppendHeadingScale(StringBuilder css, string tag, double scale)
    {
        css.Append(tag).Append("{font-size:calc(var(--pbx-font-size) * ")
            .Append(Number(Math.Clamp(scale, 0.6, 4))).Append(");}");
    }

    /// <summary>
    /// Site presets replace the defaults entirely once the list has at least one entry. Null
    /// entries and keys failing KeyPattern are dropped here, so every caller sees the same set.
    /// </summary>
    private static IEnumerable<GlobalTypography> Presets(SiteStyleSettings s) =>
        (s.Typography is { Count: > 0 } ? s.Typography : SiteStyleSettings.DefaultTypography())
            .Where(preset => preset is not null && KeyPattern().IsMatch(preset.Key ?? string.Empty));

    /// <summary>
    /// Uses ordinal comparison, so the match is case-sensitive; KeyPattern already limits keys to
    /// lowercase.
    /// </summary>
    private static bool HasPreset(SiteStyleSettings s, string key) =>
        Presets(s).Any(preset => string.Equals(preset.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// Any value other than # plus six hex digits is replaced by the fallback, including null,
    /// three-digit and rgba() forms.
    /// </summary>
    private static string Color(string value, string fallback) =>
        ColorPattern().IsMatch(value ?? string.Empty) ? value! : fallback;

    private static string Font(IFontFamilyRegistry fonts, string key)
        => fonts.Stack(key, FallbackStack);

    /// <summary>
    /// Yields the body and heading font keys even when they are empty, then each preset family that
    /// is not inherit; duplicates are passed through.
    /// </summary>
    private static IEnumerable<string> UsedFonts(SiteStyleSettings s)
    {
        yield return s.BodyFont ?? string.Empty;
        yield return s.HeadingFont ?? string.Empty;
        foreach (GlobalTypography preset in Presets(s))
            if (preset.Family is { Length: > 0 } family and not "inherit")
                yield return family;
    }

    /// <summary>
    /// Writes at most three decimals, drops trailing zeros and uses the invariant culture: 1.5
    /// gives 1.5, 1.23456 gives 1.235, and 2.0 gives 2.
    /// </summary>
    private static string Number(double value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);

    [GeneratedRegex("^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant)]
    private static partial Regex ColorPattern();

    /// <summary>
    /// A slug of 1–32 characters starting with a lowercase letter, since keys become part of custom
    /// property names.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9-]{0,31}$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyPattern();

    /// <summary>
    /// Only the nine numeric CSS weights pass; keywords such as bold are dropped.
    /// </summary>
    [GeneratedRegex("^(100|200|300|400|500|600|700|800|900)$", RegexOptions.CultureInvariant)]
    private static partial Regex WeightPattern();

    [GeneratedRegex("^(none|uppercase|lowercase|capitalize)$", RegexOptions.CultureInvariant)]
    private static partial Regex EnumPattern();
}
