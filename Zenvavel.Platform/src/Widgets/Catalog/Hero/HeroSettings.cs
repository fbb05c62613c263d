/*
 * Holds the editable settings of a hero block. Each property carries validation limits and a
 * WidgetField attribute that sets its editor kind and its place in the form by Order, in steps of
 * ten. The class also implements IWidgetCacheTags, so the block can report which media item its
 * output depends on.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Hero;

public sealed class HeroSettings : IWidgetCacheTags
{
    [StringLength(200), Display(Name = "پیش\u200Cعنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 10)]
    public string? Eyebrow { get; set; }

    [Required, StringLength(500), Display(Name = "عنوان")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string Heading { get; set; } = "یک عنوان تأثیرگذار";

    [Display(Name = "توضیحات")]
    [WidgetField(WidgetFieldKind.RichText, Order = 30, Rows = 5)]
    public string TextHtml { get; set; } = string.Empty;

    [Display(Name = "تصویر")]
    [WidgetField(WidgetFieldKind.MediaSelect, Order = 40)]
    public Guid? MediaId { get; set; }

    [StringLength(200), Display(Name = "متن دکمه")]
    [WidgetField(WidgetFieldKind.Text, Order = 50)]
    public string? ButtonText { get; set; }

    [StringLength(2048), Display(Name = "پیوند دکمه")]
    [WidgetField(WidgetFieldKind.Url, Order = 60)]
    public string? ButtonUrl { get; set; }

    [Display(Name = "نمایش تصویر در سمت آغاز")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 70)]
    public bool ImageFirst { get; set; }

    /// <summary>
    /// Returns one tag in the form media:{guid} when an image is chosen and an empty list when
    /// MediaId is null.
    /// </summary>
    public IReadOnlyList<string> GetCacheTags() =>
        MediaId is { } id ? [$"media:{id}"] : [];
}
