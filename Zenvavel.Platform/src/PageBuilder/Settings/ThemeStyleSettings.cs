/*
 * Groups the default element styles: typography preset references, heading size factors, link
 * colours, and button, image and form-field sizes, all bounded by DataAnnotations attributes. It
 * is held in SiteStyleSettings.ThemeStyle.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.PageBuilder.Settings;

/// <summary>The default presentation tokens for rendered elements.</summary>
public sealed class ThemeStyleSettings
{
	/// <summary>
	/// Matches either an empty string or a key in the same form as GlobalTypography.Key, so a
	/// typography reference may be left blank.
	/// </summary>
	private const string PresetKey = @"^$|^[a-z][a-z0-9-]{0,31}$";

	/// <summary>
	/// The defaults text, primary and accent name keys produced by
	/// SiteStyleSettings.DefaultTypography.
	/// </summary>
	[RegularExpression(PresetKey), Display(Name = "قلم متن بدنه")] public string BodyTypography { get; set; } = "text";
	[RegularExpression(PresetKey), Display(Name = "قلم عنوان‌ها")] public string HeadingTypography { get; set; } = "primary";
	/// <summary>
	/// All six heading factors share the inclusive 0.60 to 4.00 range; defaults fall from 2.4 for
	/// H1 to 0.95 for H6.
	/// </summary>
	[Range(0.60, 4.00), Display(Name = "ضریب اندازهٔ H1")] public double H1Scale { get; set; } = 2.4;
	[Range(0.60, 4.00), Display(Name = "ضریب اندازهٔ H2")] public double H2Scale { get; set; } = 1.9;
	[Range(0.60, 4.00), Display(Name = "ضریب اندازهٔ H3")] public double H3Scale { get; set; } = 1.45;
	[Range(0.60, 4.00), Display(Name = "ضریب اندازهٔ H4")] public double H4Scale { get; set; } = 1.2;
	[Range(0.60, 4.00), Display(Name = "ضریب اندازهٔ H5")] public double H5Scale { get; set; } = 1.05;
	[Range(0.60, 4.00), Display(Name = "ضریب اندازهٔ H6")] public double H6Scale { get; set; } = 0.95;
	[RegularExpression("^#[0-9a-fA-F]{6}$"), Display(Name = "رنگ پیوند در حالت عادی")] public string LinkColor { get; set; } = "#0e7c86";
	[RegularExpression("^#[0-9a-fA-F]{6}$"), Display(Name = "رنگ پیوند هنگام اشاره")] public string LinkHoverColor { get; set; } = "#0a616a";
	/// <summary>
	/// Only none or underline are accepted, and null passes because the pattern check skips it.
	/// </summary>
	[RegularExpression("^(none|underline)$"), Display(Name = "زیرخط پیوندها")] public string LinkDecoration { get; set; } = "none";
	[Range(0, 40), Display(Name = "گردی گوشهٔ دکمه‌ها (px)")] public int ButtonRadiusPx { get; set; } = 10;
	[Range(0, 40), Display(Name = "فاصلهٔ عمودی درون دکمه (px)")] public int ButtonPaddingYPx { get; set; } = 10;
	[Range(0, 80), Display(Name = "فاصلهٔ افقی درون دکمه (px)")] public int ButtonPaddingXPx { get; set; } = 20;
	[RegularExpression(PresetKey), Display(Name = "قلم دکمه‌ها")] public string ButtonTypography { get; set; } = "accent";
	[Range(0, 40), Display(Name = "گردی گوشهٔ تصاویر (px)")] public int ImageRadiusPx { get; set; } = 12;
	[Range(0, 40), Display(Name = "گردی گوشهٔ فیلدهای فرم (px)")] public int FieldRadiusPx { get; set; } = 8;
	[RegularExpression("^#[0-9a-fA-F]{6}$"), Display(Name = "رنگ کادر فیلدهای فرم")] public string FieldBorderColor { get; set; } = "#cfd5e0";
}
