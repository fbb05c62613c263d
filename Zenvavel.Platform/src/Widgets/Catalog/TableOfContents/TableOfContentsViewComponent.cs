/*
 * Defines the table of contents widget's settings and a view component that hands them unchanged
 * to its view. The limits on the values come only from the validation and editor attributes here.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.TableOfContents;

public sealed class TableOfContentsSettings
{
    [StringLength(160)]
    [Display(Name = "عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string Title { get; set; } = "فهرست مطالب";

    /// <summary>
    /// Only the four listed ranges pass, and they are the same keys the Select offers.
    /// </summary>
    [RegularExpression("^(h2|h2-h3|h2-h4|h3)$")]
    [Display(Name = "سطح عنوان‌ها")]
    [WidgetField(WidgetFieldKind.Select, Order = 20, Options = "h2:فقط H2|h2-h3:H2 و H3|h2-h4:H2 تا H4|h3:فقط H3")]
    public string Levels { get; set; } = "h2-h3";

    /// <summary>
    /// The value is an optional . or # followed by a letter-led name, so it is at most 63
    /// characters without the prefix and 64 with it. For example, "#article-body" and "main" pass,
    /// while ".2col" fails.
    /// </summary>
    [StringLength(64)]
    [RegularExpression("^[.#]?[A-Za-z][A-Za-z0-9_-]{0,62}$")]
    [Display(Name = "محدودهٔ جست‌وجو (کلاس یا شناسه)")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string Scope { get; set; } = "main";

    [RegularExpression("^(numbered|bulleted|plain)$")]
    [Display(Name = "نشانهٔ ردیف‌ها")]
    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "numbered:شماره‌دار|bulleted:نقطه‌دار|plain:بدون نشانه")]
    public string Marker { get; set; } = "numbered";

    /// <summary>
    /// Like Marker and Levels, the pattern and the Options keys must list the same values.
    /// Otherwise a choice offered in the editor would fail validation.
    /// </summary>
    [RegularExpression("^(card|bordered|plain)$")]
    [Display(Name = "ظاهر")]
    [WidgetField(WidgetFieldKind.Select, Order = 50, Options = "card:کارتی|bordered:کادردار|plain:ساده")]
    public string Variant { get; set; } = "card";

    [Display(Name = "چسبیدن هنگام پیمایش")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 60)]
    public bool Sticky { get; set; }

    [Display(Name = "قابل جمع‌شدن")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 70)]
    public bool Collapsible { get; set; }

    /// <summary>
    /// This is the only boolean that defaults to on; Sticky and Collapsible start off.
    /// </summary>
    [Display(Name = "نشان‌دادن بخش جاری")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 80)]
    public bool HighlightActive { get; set; } = true;
}

[ViewComponent(Name = "table-of-contents")]
[Widget("tableOfContents", DisplayName = "فهرست مطالب", Category = "general", Icon = "ri-list-ordered", SettingsType = typeof(TableOfContentsSettings), IsCacheable = true)]
public sealed class TableOfContentsViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(TableOfContentsSettings settings) => View(settings);
}
