/*
 * Defines the search form widget's editable settings: how the form looks, which query parameter it
 * submits and where the results go. Each property pairs DataAnnotations validation with a
 * WidgetField entry that gives its editor kind and Order.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.SearchForm;

/// <summary>
/// Settings of the search form.
/// </summary>
public sealed class SearchFormSettings
{
    [RegularExpression("^(inline|trigger)$")]
    [Display(Name = "شکل")]
    [WidgetField(WidgetFieldKind.Select, Order = 10, Options = "inline:کادر جست‌وجو|trigger:دکمهٔ بازکنندهٔ جست‌وجو")]
    public string Mode { get; set; } = "inline";

    /// <summary>
    /// The pattern needs a leading letter followed by up to 31 letters, digits, underscores or
    /// hyphens, so 1 to 32 characters, which matches StringLength(32). For example, q and
    /// search_term pass, 2q fails, and Required rejects blank values. Its Order of 50 sits between
    /// Action (40) and Icon (60), although it is declared second.
    /// </summary>
    [Required]
    [StringLength(32)]
    [RegularExpression("^[A-Za-z][A-Za-z0-9_-]{0,31}$")]
    [Display(Name = "نام پارامتر")]
    [WidgetField(WidgetFieldKind.Text, Order = 50)]
    public string ParameterName { get; set; } = "q";

    [StringLength(200)]
    [Display(Name = "متن راهنما")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string Placeholder { get; set; } = "دنبال چه چیزی می‌گردید؟";

    [StringLength(80)]
    [Display(Name = "متن دکمه")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string ButtonText { get; set; } = "جست‌وجو";

    /// <summary>
    /// A Url-kind field limited to 2048 characters. The default is a relative path.
    /// </summary>
    [StringLength(2048)]
    [Display(Name = "نشانی نتایج")]
    [WidgetField(WidgetFieldKind.Url, Order = 40)]
    public string Action { get; set; } = "/posts";

    [StringLength(64)]
    [Display(Name = "آیکون")]
    [WidgetField(WidgetFieldKind.Icon, Order = 60)]
    public string Icon { get; set; } = "ri-search-line";

    [RegularExpression("^(bar|rounded|minimal|boxed)$")]
    [Display(Name = "ظاهر")]
    [WidgetField(WidgetFieldKind.Select, Order = 70, Options = "bar:نواری|rounded:گرد|minimal:ساده|boxed:کادردار")]
    public string Style { get; set; } = "rounded";

    [RegularExpression("^(sm|md|lg)$")]
    [Display(Name = "اندازه")]
    [WidgetField(WidgetFieldKind.Select, Order = 80, Options = "sm:کوچک|md:متوسط|lg:بزرگ")]
    public string Size { get; set; } = "md";

    [Display(Name = "نمایش کلید میان‌بر (Ctrl+K)")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 90)]
    public bool ShowShortcut { get; set; }

    [StringLength(200)]
    [Display(Name = "متن راهنمای زیر کادر")]
    [WidgetField(WidgetFieldKind.Text, Order = 100)]
    public string? HintText { get; set; }
}
