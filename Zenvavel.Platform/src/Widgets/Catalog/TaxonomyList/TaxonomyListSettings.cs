/*
 * Holds the settings of a widget that lists the terms of one taxonomy, and reports which cache
 * tags its rendered output depends on. The tags tie the output to post changes and to the chosen
 * taxonomy. TaxonomyListItem pairs a term with its nesting depth for each row the view draws.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Widgets.Catalog.TaxonomyList;

/// <summary>Settings of the taxonomy term list widget.</summary>
public sealed class TaxonomyListSettings : IWidgetCacheTags
{
    /// <summary>
    /// Only "category" or "tag" pass validation, the same two keys the Select offers. GetCacheTags
    /// builds one of its tags from this value.
    /// </summary>
    [RegularExpression("^(category|tag)$")]
    [Display(Name = "طبقه‌بندی")]
    [WidgetField(WidgetFieldKind.Select, Order = 10, Options = "category:دسته‌ها|tag:برچسب‌ها")]
    public string Taxonomy { get; set; } = "category";

    [RegularExpression("^(list|chips|cloud|tree)$")]
    [Display(Name = "نمایش")]
    [WidgetField(WidgetFieldKind.Select, Order = 20, Options = "list:فهرست|chips:نشان‌ها|cloud:ابر برچسب|tree:درختی")]
    public string Layout { get; set; } = "list";

    /// <summary>
    /// Sorting is by name or by post count. Descending reverses the direction for whichever is
    /// chosen.
    /// </summary>
    [RegularExpression("^(name|count)$")]
    [Display(Name = "مرتب‌سازی")]
    [WidgetField(WidgetFieldKind.Select, Order = 30, Options = "name:نام|count:تعداد مطلب")]
    public string OrderBy { get; set; } = "name";

    [Display(Name = "ترتیب نزولی")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 40)]
    public bool Descending { get; set; }

    /// <summary>
    /// Range limits the list to between 1 and 200 terms, with 30 by default.
    /// </summary>
    [Range(1, 200)]
    [Display(Name = "حداکثر تعداد")]
    [WidgetField(WidgetFieldKind.Number, Order = 50)]
    public int Count { get; set; } = 30;

    [Display(Name = "پنهان‌کردن موارد خالی")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 60)]
    public bool HideEmpty { get; set; } = true;

    [Display(Name = "نمایش تعداد مطالب")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 70)]
    public bool ShowCount { get; set; } = true;

    /// <summary>
    /// Returns a fixed posts tag plus one built from Taxonomy. For example, with Taxonomy "tag" the
    /// result is "posts:all" and "taxonomy:tag", so a change under either tag concerns this output.
    /// </summary>
    public IReadOnlyList<string> GetCacheTags() => ["posts:all", "taxonomy:" + Taxonomy];
}

/// <summary>One row of the list; Depth only matters for the tree layout.</summary>
public sealed record TaxonomyListItem(WidgetTaxonomyTerm Term, int Depth);
