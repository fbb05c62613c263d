/*
 * Holds the menu widget's settings: which menu to show, its layout, alignment, submenu trigger and
 * active-item pointer, spacing and depth limits, and small-screen behaviour through drawer and
 * toggle options. String options are limited by regular expressions to their listed keys, and
 * numbers by Range. GetCacheTags tags renders with the selected menu's id.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Menu;

public sealed class MenuSettings : IWidgetCacheTags
{
    [WidgetField(WidgetFieldKind.MenuSelect, Order = 10)]
    [Display(Name = "منو")]
    public Guid? MenuId { get; set; }

    /// <summary>
    /// Layout defaults to horizontal; vertical is the only other value accepted.
    /// </summary>
    [WidgetField(WidgetFieldKind.Select, Order = 20, Options = "horizontal:افقی|vertical:عمودی")]
    [RegularExpression("^(horizontal|vertical)$")]
    [Display(Name = "چیدمان")]
    public string Layout { get; set; } = "horizontal";

    [WidgetField(WidgetFieldKind.Select, Order = 30, Options = "start:راست|center:وسط|end:چپ|stretch:کشیده")]
    [RegularExpression("^(start|center|end|stretch)$")]
    [Display(Name = "تراز آیتم‌ها")]
    public string Alignment { get; set; } = "start";

    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "hover:با اشاره|click:با کلیک")]
    [RegularExpression("^(hover|click)$")]
    [Display(Name = "باز شدن زیرمنو")]
    public string SubmenuTrigger { get; set; } = "hover";

    [WidgetField(WidgetFieldKind.Select, Order = 50, Options = "none:بدون نشانه|underline:زیرخط|background:زمینهٔ رنگی|border:خط کناری|dot:نقطه")]
    [RegularExpression("^(none|underline|background|border|dot)$")]
    [Display(Name = "نشانهٔ آیتم فعال")]
    public string Pointer { get; set; } = "underline";

    /// <summary>
    /// Range keeps the gap between 0 and 60; the default is 4.
    /// </summary>
    [WidgetField(WidgetFieldKind.Number, Order = 60)]
    [Range(0, 60)]
    [Display(Name = "فاصلهٔ آیتم‌ها (px)")]
    public int ItemGap { get; set; } = 4;

    /// <summary>
    /// Accepts 0 to 6; the default 0 is the value its label calls unlimited.
    /// </summary>
    [WidgetField(WidgetFieldKind.Number, Order = 70)]
    [Display(Name = "حداکثر عمق (۰ = بدون محدودیت)")]
    [Range(0, 6)]
    public int MaxDepth { get; set; }

    [WidgetField(WidgetFieldKind.Boolean, Order = 80)]
    [Display(Name = "نمایش فلش زیرمنو")]
    public bool ShowCaret { get; set; } = true;

    /// <summary>
    /// MobileBehaviour, MobileBreakpoint and DrawerSide each accept only the keys in their regex;
    /// their defaults are drawer, tablet and start.
    /// </summary>
    [WidgetField(WidgetFieldKind.Select, Order = 90, Options = "drawer:کشوی کناری|stack:فهرست عمودی|none:بدون تغییر")]
    [RegularExpression("^(drawer|stack|none)$")]
    [Display(Name = "رفتار در صفحهٔ کوچک")]
    public string MobileBehaviour { get; set; } = "drawer";

    [WidgetField(WidgetFieldKind.Select, Order = 100, Options = "tablet:تبلت و کوچک‌تر|mobile:فقط موبایل")]
    [RegularExpression("^(tablet|mobile)$")]
    [Display(Name = "نقطهٔ شکست")]
    public string MobileBreakpoint { get; set; } = "tablet";

    [WidgetField(WidgetFieldKind.Select, Order = 110, Options = "start:راست|end:چپ")]
    [RegularExpression("^(start|end)$")]
    [Display(Name = "سمت باز شدن کشو")]
    public string DrawerSide { get; set; } = "start";

    /// <summary>
    /// Only the length is checked here, at 64 characters; the default is ri-menu-line.
    /// </summary>
    [WidgetField(WidgetFieldKind.Icon, Order = 120)]
    [StringLength(64)]
    [Display(Name = "آیکون دکمهٔ فهرست")]
    public string ToggleIcon { get; set; } = "ri-menu-line";

    /// <summary>
    /// ToggleLabel and DrawerTitle are free text capped at 80 and 120 characters.
    /// </summary>
    [WidgetField(WidgetFieldKind.Text, Order = 130)]
    [StringLength(80)]
    [Display(Name = "برچسب دکمهٔ فهرست")]
    public string ToggleLabel { get; set; } = "فهرست";

    [WidgetField(WidgetFieldKind.Text, Order = 140)]
    [StringLength(120)]
    [Display(Name = "عنوان کشو")]
    public string DrawerTitle { get; set; } = "فهرست اصلی";

    public IReadOnlyList<string> GetCacheTags()
    {
        // Without a menu no tag is returned; a MenuId of m yields the single tag menu:m.
        if (MenuId is not { } id)
        {
            return [];
        }

        string[] tags = [$"menu:{id}"];
        return tags;
    }
}
