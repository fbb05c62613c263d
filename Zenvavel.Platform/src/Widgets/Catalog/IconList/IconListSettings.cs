/*
 * Models an icon list widget whose entries come either from the typed Rows repeater or from the
 * older Items text, with one entry per line. ParseItems merges the two sources: typed rows win
 * whenever any of them has text, and otherwise the text lines are parsed into IconListItem
 * objects. The list-level settings control layout, grid columns, icon size and alignment, dividers
 * and arrows.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Features.Widgets.Services;

namespace Zenvavel.Platform.Features.Widgets.Catalog.IconList;

public sealed class IconListItem
{
    [StringLength(64)]
    [Display(Name = "آیکون")]
    [WidgetField(WidgetFieldKind.Icon, Order = 10)]
    public string Icon { get; set; } = "ri-check-line";

    [StringLength(300)]
    [Display(Name = "متن")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string Text { get; set; } = string.Empty;

    [StringLength(300), Display(Name = "متن دوم (اختیاری)")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string? Secondary { get; set; }

    [StringLength(2048), Display(Name = "پیوند")]
    [WidgetField(WidgetFieldKind.Url, Order = 40)]
    public string? Url { get; set; }

    [Display(Name = "بازشدن در تب جدید")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 50)]
    public bool NewTab { get; set; }

    /// <summary>جهت متن آیتم — برای زبان\u200Cهای راست\u200Cبه\u200Cچپ/چپ\u200Cبه\u200Cراست.</summary>
    [RegularExpression("^(auto|rtl|ltr)$")]
    [Display(Name = "جهت متن")]
    [WidgetField(WidgetFieldKind.Select, Order = 60, Options = "auto:خودکار|rtl:راست\u200Cبه\u200Cچپ|ltr:چپ\u200Cبه\u200Cراست")]
    public string Direction { get; set; } = "auto";
}

public sealed class IconListSettings
{
    /// <summary>
    /// The repeater is configured with MaxItems 60 and uses each item's Text as its title in the
    /// editor.
    /// </summary>
    [Display(Name = "موارد")]
    [WidgetField(WidgetFieldKind.Repeater, Order = 10,
        ItemLabel = "مورد", AddLabel = "افزودن مورد", ItemTitleField = nameof(IconListItem.Text), MaxItems = 60)]
    public List<IconListItem> Rows { get; set; } = new();

    [RegularExpression("^(vertical|horizontal|grid)$"), Display(Name = "چیدمان")]
    [WidgetField(WidgetFieldKind.Select, Order = 30,
        Options = "vertical:عمودی|horizontal:افقی|grid:شبکه\u200Cای")]
    public string Layout { get; set; } = "vertical";

    /// <summary>
    /// Range 1 to 6 is validated whatever Layout is chosen, even though the label ties it to the
    /// grid layout.
    /// </summary>
    [Range(1, 6), Display(Name = "تعداد ستون (در حالت شبکه\u200Cای)")]
    [WidgetField(WidgetFieldKind.Number, Order = 40)]
    public int Columns { get; set; } = 2;

    [RegularExpression("^(sm|md|lg)$"), Display(Name = "اندازهٔ آیکون")]
    [WidgetField(WidgetFieldKind.Select, Order = 50,
        Options = "sm:کوچک|md:متوسط|lg:بزرگ")]
    public string IconSize { get; set; } = "sm";

    [RegularExpression("^(start|center|end)$"), Display(Name = "تراز عمودی آیکون")]
    [WidgetField(WidgetFieldKind.Select, Order = 60,
        Options = "start:بالا|center:وسط|end:پایین")]
    public string IconAlign { get; set; } = "center";

    [Display(Name = "نمایش جداکننده")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 70)]
    public bool ShowDivider { get; set; }

    [Display(Name = "نمایش فلش انتهای هر مورد")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 80)]
    public bool ShowArrow { get; set; }

    /// <summary>
    /// Order 20 places this legacy field between Rows and Layout in the editor.
    /// </summary>
    [Display(Name = "موارد (قالب قدیمی: آیکون | متن | پیوند)")]
    [WidgetField(WidgetFieldKind.MultilineText, Order = 20, Rows = 4)]
    public string? Items { get; set; }

    public IReadOnlyList<IconListItem> ParseItems()
    {
        // Rows with blank Text are dropped, and a null Rows list is treated as empty.
        var typed = Rows?.Where(row => !string.IsNullOrWhiteSpace(row.Text)).ToList() ?? [];
        // If any typed row remains, Items is ignored entirely, even when it has lines.
        if (typed.Count > 0)
            return typed;

        var result = new List<IconListItem>();
        // TrimEntries in the inner split removes a trailing \r from CRLF input. A line holding
        // only \r becomes an empty part and is skipped.
        foreach (var line in (Items ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('|', StringSplitOptions.TrimEntries);
            // A line with one part is all text. For example, 'Just text' becomes the text 'Just
            // text' with the icon ri-check-line. A line 'ri-home | Home | /' gives the icon
            // ri-home, the text Home, and a URL made from '/'. Any parts after the third are
            // ignored.
            var text = parts.Length > 1 ? parts[1] : parts[0];
            if (string.IsNullOrWhiteSpace(text)) continue;
            result.Add(new IconListItem
            {
                Icon = parts.Length > 1 && parts[0].Length > 0 ? parts[0] : "ri-check-line",
                Text = text,
                Url = parts.Length > 2 ? WidgetUrlSafety.Normalize(parts[2]) : null
            });
        }
        return result;
    }
}
