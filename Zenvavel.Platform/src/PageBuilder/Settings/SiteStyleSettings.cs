/*
 * Holds the site-wide style settings under a fixed settings key, with property initializers as
 * defaults for colours, fonts, sizes and layout. Validation rests on DataAnnotations attributes:
 * six-digit hex colours, inclusive numeric ranges, list size caps and lowercase keys. Nested types
 * supply custom colour tokens, typography presets and the element-level ThemeStyleSettings, each
 * carrying its own attributes.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Typography;

namespace Zenvavel.Platform.Features.PageBuilder.Settings;

/// <summary>Site-wide presentation tokens.</summary>
public sealed class SiteStyleSettings : ISettings
{
	/// <summary>
	/// Requires a leading hash and exactly six hex digits of either case, so #0E7C86 passes while
	/// the three-digit #fff and eight-digit forms fail. Like any RegularExpressionAttribute, it
	/// treats null or empty strings as valid.
	/// </summary>
	private const string ColorPattern = "^#[0-9a-fA-F]{6}$";

	public static string SettingsKey => "platform.site_style";

	[RegularExpression(ColorPattern)] public string PrimaryColor { get; set; } = "#0e7c86";
	[RegularExpression(ColorPattern)] public string SecondaryColor { get; set; } = "#0e1b33";
	[RegularExpression(ColorPattern)] public string AccentColor { get; set; } = "#d08a3a";
	[RegularExpression(ColorPattern)] public string TextColor { get; set; } = "#15203a";
	[RegularExpression(ColorPattern)] public string MutedTextColor { get; set; } = "#4c5670";
	[RegularExpression(ColorPattern)] public string HeadingColor { get; set; } = "#0e1b33";
	[RegularExpression(ColorPattern)] public string LinkColor { get; set; } = "#0e7c86";
	[RegularExpression(ColorPattern)] public string BodyBackground { get; set; } = "#ffffff";
	[RegularExpression(ColorPattern)] public string SurfaceColor { get; set; } = "#f6f7f9";
	[RegularExpression(ColorPattern)] public string SurfaceWarmColor { get; set; } = "#faf6f0";
	[RegularExpression(ColorPattern)] public string DarkColor { get; set; } = "#0e1b33";
	[RegularExpression(ColorPattern)] public string OnDarkColor { get; set; } = "#f2f5fa";
	[RegularExpression(ColorPattern)] public string BorderColor { get; set; } = "#e3e6ed";
	[RegularExpression(ColorPattern)] public string OnPrimaryColor { get; set; } = "#ffffff";

	/// <summary>
	/// MaxLength on a list limits the element count, so at most 24 custom colours; the list starts
	/// empty.
	/// </summary>
	[MaxLength(24), Display(Name = "رنگ‌های سراسری دلخواه")] public List<GlobalColor> CustomColors { get; set; } = new();
	[FontFamilyKey, Display(Name = "قلم متن سایت")] public string BodyFont { get; set; } = "vazirmatn";
	[FontFamilyKey, Display(Name = "قلم عنوان‌های سایت")] public string HeadingFont { get; set; } = "vazirmatn";
	[Range(10, 28)] public int BaseFontSizePx { get; set; } = 16;
	[Range(1.20, 2.40)] public double BaseLineHeight { get; set; } = 1.85;
	/// <summary>
	/// Starts empty; DefaultTypography below is a separate source of presets and is not assigned
	/// here.
	/// </summary>
	[MaxLength(16), Display(Name = "قلم‌های سراسری")] public List<GlobalTypography> Typography { get; set; } = new();
	[Display(Name = "سبک پیش‌فرض عناصر")] public ThemeStyleSettings ThemeStyle { get; set; } = new();
	[Range(0, 40)] public int RadiusPx { get; set; } = 10;
	[Range(760, 1920)] public int ContainerWidthPx { get; set; } = 1280;
	[Range(0, 120)] public int ContainerGapPx { get; set; } = 20;
	/// <summary>
	/// Tablet and mobile breakpoints are each range-checked on their own; the defaults are 1024 and
	/// 767.
	/// </summary>
	[Range(600, 1600), Display(Name = "نقطهٔ شکست تبلت (px)")] public int TabletBreakpointPx { get; set; } = 1024;
	[Range(320, 900), Display(Name = "نقطهٔ شکست موبایل (px)")] public int MobileBreakpointPx { get; set; } = 767;

	/// <summary>
	/// Builds new preset objects on every call, so changing a returned preset does not affect later
	/// calls. Its keys text, primary and accent match the ThemeStyleSettings typography defaults.
	/// </summary>
	public static IReadOnlyList<GlobalTypography> DefaultTypography() =>
	[
		new() { Key = "primary", Label = "عنوان اصلی", Family = "vazirmatn", Weight = "700", LineHeight = 1.45 },
		new() { Key = "secondary", Label = "عنوان فرعی", Family = "vazirmatn", Weight = "600", LineHeight = 1.60 },
		new() { Key = "text", Label = "متن", Family = "vazirmatn", Weight = "400", LineHeight = 1.85 },
		new() { Key = "accent", Label = "تأکید و دکمه", Family = "vazirmatn", Weight = "600", LineHeight = 1.60 }
	];

	/// <summary>An optional site-wide stylesheet.</summary>
	public string? SiteCustomCss { get; set; }
}

/// <summary>A named global colour token.</summary>
public sealed class GlobalColor
{
	/// <summary>
	/// The pattern allows a lowercase letter followed by up to 31 lowercase letters, digits or
	/// hyphens, so 32 characters at most, agreeing with StringLength(32); brand-2 passes, 2brand
	/// and Brand fail.
	/// </summary>
	[Required, StringLength(32), RegularExpression("^[a-z][a-z0-9-]{0,31}$"), Display(Name = "کلید")] public string Key { get; set; }
		= string.Empty;
	[Required, StringLength(60), Display(Name = "نام")] public string Label { get; set; } = string.Empty;
	[Required, RegularExpression("^#[0-9a-fA-F]{6}$"), Display(Name = "رنگ")] public string Value { get; set; } = "#000000";
}

/// <summary>A named typography preset.</summary>
public sealed class GlobalTypography
{
	[Required, StringLength(32), RegularExpression("^[a-z][a-z0-9-]{0,31}$"), Display(Name = "کلید")] public string Key { get; set; }
		= string.Empty;
	[Required, StringLength(60), Display(Name = "نام")] public string Label { get; set; } = string.Empty;
	/// <summary>
	/// Defaults to inherit; the attribute options permit inherit and an empty value.
	/// </summary>
	[FontFamilyKey(AllowInherit = true, AllowEmpty = true), Display(Name = "خانوادهٔ قلم")] public string Family { get; set; } = "inherit";
	/// <summary>
	/// Nullable sizes let a preset leave a breakpoint unset; Range accepts null, and any set value
	/// must lie between 8 and 160.
	/// </summary>
	[Range(8, 160), Display(Name = "اندازه در رایانه (px)")] public int? SizePx { get; set; }
	[Range(8, 160), Display(Name = "اندازه در تبلت (px)")] public int? TabletSizePx { get; set; }
	[Range(8, 160), Display(Name = "اندازه در موبایل (px)")] public int? MobileSizePx { get; set; }
	/// <summary>
	/// Weight is a string restricted to the nine hundreds from 100 to 900; null passes the pattern.
	/// </summary>
	[RegularExpression("^(100|200|300|400|500|600|700|800|900)$"), Display(Name = "وزن")] public string? Weight { get; set; }
	[Range(0.80, 3.50), Display(Name = "ارتفاع خط")] public double? LineHeight { get; set; }
	[Range(-5, 20), Display(Name = "فاصلهٔ حروف (px)")] public double? LetterSpacingPx { get; set; }
	[RegularExpression("^(none|uppercase|lowercase|capitalize)$"), Display(Name = "تبدیل حروف")] public string? Transform { get; set; }
	[RegularExpression("^(normal|italic)$"), Display(Name = "سبک")] public string? Style { get; set; }
	[RegularExpression("^(none|underline|line-through|overline)$"), Display(Name = "خط تزیینی")] public string? Decoration { get; set; }
}
