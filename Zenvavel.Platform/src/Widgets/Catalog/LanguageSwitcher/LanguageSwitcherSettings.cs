/*
 * Settings for the language switcher: how the list is laid out, how each language is labelled and
 * whether untranslated languages are listed. Each Select value is checked against a regex of its
 * allowed option keys. The class supplies no cache tags.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.LanguageSwitcher;

public sealed class LanguageSwitcherSettings
{
    [WidgetField(WidgetFieldKind.Select, Order = 10, Options = "dropdown:کشویی|inline:فهرست افقی")]
    [RegularExpression("^(dropdown|inline)$")]
    [Display(Name = "نمایش")]
    public string Style { get; set; } = "dropdown";

    [WidgetField(WidgetFieldKind.Select, Order = 20, Options = "native:نام بومی (فارسی)|name:نام انگلیسی (Persian)|code:کد (fa-IR)")]
    [RegularExpression("^(native|name|code)$")]
    [Display(Name = "عنوان زبان")]
    public string Display { get; set; } = "native";

    [WidgetField(WidgetFieldKind.Boolean, Order = 30)]
    [Display(Name = "نمایش زبان‌های ترجمه‌نشده")]
    public bool ShowUntranslated { get; set; } = true;
}
