/*
 * Holds the editable settings of one pricing plan and the rows of its feature list. The
 * data-annotation attributes bound lengths and mark the title as required. The WidgetField
 * attributes choose each field's editor kind and place fields in the editor by ascending Order.
 * Features is edited as a repeater of PricingTableFeature items, so each row carries its own icon,
 * text and included flag.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PricingTable;

/// <summary>One line of the plan's feature list.</summary>
public sealed class PricingTableFeature
{
    [StringLength(64)]
    [Display(Name = "آیکون")]
    [WidgetField(WidgetFieldKind.Icon, Order = 10)]
    public string? Icon { get; set; } = "ri-check-line";

    /// <summary>
    /// Text defaults to an empty string rather than null, so a newly added feature row always has a
    /// string to render. StringLength rejects more than 300 characters.
    /// </summary>
    [StringLength(300)]
    [Display(Name = "متن")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string Text { get; set; } = string.Empty;

    /// <summary>A feature the plan lacks is still listed, drawn as excluded.</summary>
    [Display(Name = "شامل این طرح")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 30)]
    public bool Included { get; set; } = true;
}

/// <summary>
/// Settings of the "pricingTable" widget: one plan with its price, features and a button.
/// </summary>
public sealed class PricingTableSettings
{
    [Required]
    [StringLength(200)]
    [Display(Name = "نام طرح")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string Title { get; set; } = "طرح پایه";

    [StringLength(64)]
    [Display(Name = "آیکون")]
    [WidgetField(WidgetFieldKind.Icon, Order = 20)]
    public string? Icon { get; set; }

    /// <summary>
    /// Price is free text capped at 64 characters, not a numeric type, so the view receives exactly
    /// what the editor typed and nothing is parsed or formatted here.
    /// </summary>
    [StringLength(64)]
    [Display(Name = "قیمت")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string Price { get; set; } = "۰";

    [StringLength(32)]
    [Display(Name = "واحد پول")]
    [WidgetField(WidgetFieldKind.Text, Order = 40)]
    public string? Currency { get; set; } = "تومان";

    [StringLength(64)]
    [Display(Name = "دوره")]
    [WidgetField(WidgetFieldKind.Text, Order = 50)]
    public string? Period { get; set; } = "ماهانه";

    [StringLength(500)]
    [Display(Name = "توضیح")]
    [WidgetField(WidgetFieldKind.MultilineText, Order = 60, Rows = 2)]
    public string? Description { get; set; }

    /// <summary>
    /// The list starts empty, never null. ItemTitleField names the feature's Text property, so each
    /// repeater row is labelled by its own text. MaxItems stops the editor at 40 rows.
    /// </summary>
    [Display(Name = "امکانات")]
    [WidgetField(WidgetFieldKind.Repeater, Order = 70,
        ItemLabel = "امکان", AddLabel = "افزودن امکان", ItemTitleField = nameof(PricingTableFeature.Text), MaxItems = 40)]
    public List<PricingTableFeature> Features { get; set; } = [];

    [StringLength(80)]
    [Display(Name = "متن دکمه")]
    [WidgetField(WidgetFieldKind.Text, Order = 80)]
    public string? ButtonText { get; set; } = "انتخاب طرح";

    /// <summary>
    /// The link is validated only for length here, up to 2048 characters. The view component's
    /// settings processor handles this link and the icons before rendering.
    /// </summary>
    [StringLength(2048)]
    [Display(Name = "پیوند دکمه")]
    [WidgetField(WidgetFieldKind.Url, Order = 90)]
    public string? ButtonUrl { get; set; }

    [StringLength(64)]
    [Display(Name = "برچسب (مثلاً پیشنهادی)")]
    [WidgetField(WidgetFieldKind.Text, Order = 100)]
    public string? Badge { get; set; }

    [Display(Name = "برجسته")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 110)]
    public bool Highlighted { get; set; }
}
